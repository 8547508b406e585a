/*
 * Checks the account API against the shared service and how the launcher chooses its service URL.
 * Registration and login use a random name, and each refusal is then matched by the code Env.Code
 * returns. The second test maps language codes to server languages and runs update-only mode with
 * the flag and the environment variable pointing at different URLs.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace AlnoRel.Tests
{
    [Collection("svc")]
    public class ServiceTests
    {
        readonly Service _svc;
        public ServiceTests(GameService g) { _svc = g.Svc; }

        [Fact]
        public void StatusRegisterLoginAndRefusals()
        {
            using (new Saved())
            {
                Endpoint.Override(_svc.Url, null);
                Assert.True(Api.Status().GameUp);
                string name = "Reg_" + new Random().Next(100000, 999999);
                Assert.Equal(name, Api.Register(name, "secret1"));
                LoginResult r = Api.Login(name.ToUpperInvariant(), "secret1");
                Assert.Equal(name, r.Username);
                Assert.True(r.Ticket > 0);

                // The lower-cased name still collides, so names compare without case.
                Assert.Equal("user_exists", Env.Code(() => Api.Register(name.ToLowerInvariant(), "secret1")));
                Assert.Equal("user_invalid", Env.Code(() => Api.Register("bad name!", "secret1")));
                // "Short_" plus the same random digits is a fresh valid name, so only the
                // five-character password can cause the refusal.
                Assert.Equal("pw_short", Env.Code(() => Api.Register("Short_" + name.Substring(4), "12345")));
                Assert.Equal("bad_credentials", Env.Code(() => Api.Login(name, "wrong_pw")));
                // An unknown user gets the same code as a wrong password.
                Assert.Equal("bad_credentials", Env.Code(() => Api.Login("Nobody_" + name.Substring(4), "secret1")));
            }
        }

        [Fact]
        public void ServerLanguageAndEndpointPrecedence()
        {
            // Only "kor", in any letter case, maps to kor. Anything else, including empty and
            // null, falls back to eng.
            foreach (string k in new[] { "kor", "KOR", "Kor" }) Assert.Equal("kor", Api.ServerLangOf(k));
            foreach (string e in new[] { "eng", "vit", "ko r", "", null }) Assert.Equal("eng", Api.ServerLangOf(e));

            using (var g = new Tmp())
            {
                // The environment variable points at a dead URL, so the update succeeds only if
                // the --service flag wins.
                var flagWins = Env.Run("--update-only --game-dir \"" + g.Dir + "\" --service " + _svc.Url,
                    new Dictionary<string, string> { { "NORTERIO_SERVICE_URL", Env.DeadUrl() } });
                Assert.True(flagWins.Exit == 0 && flagWins.Out.Contains("UPDATE OK"), flagWins.Out);
                // Without the flag, the environment variable alone supplies the URL.
                var envOnly = Env.Run("--update-only --game-dir \"" + g.Dir + "\"",
                    new Dictionary<string, string> { { "NORTERIO_SERVICE_URL", _svc.Url } });
                Assert.True(envOnly.Exit == 0 && envOnly.Out.Contains("UPDATE OK"), envOnly.Out);
            }
        }
    }
}
