/*
 * Holds one key-to-text dictionary per UI language and picks one by the static Lang field on every
 * lookup. T returns the active language's text, then the English text, then the key itself, and
 * fills in any arguments. Theme.Describe relies on that last fallback: it asks for "err_" plus a
 * service code and treats getting the key back as "no text for this code". IsRtl feeds
 * Theme.ApplyDirection, which mirrors a form for Hebrew. MissingKeys compares a language's table
 * with the English keys. Lang is read at call time, so a string already placed on a control stays
 * in its old language until T is called for it again.
 */
using System;
using System.Collections.Generic;

namespace AlnoRel
{
    /// <summary>
    /// The launcher's UI texts in English, Korean and Hebrew. The game's own language is a
    /// separate choice (GameLanguage).
    /// </summary>
    internal static class Strings
    {
        // "en", "ko" or "he"; anything else reads the English table.
        public static string Lang = "en";

        /// <summary>
        /// True only for exactly "he". The comparison is ordinal and case-sensitive, like the one
        /// in Table, so "HE" reads left to right and gets the English table. Theme.ApplyDirection
        /// sets both RightToLeft and RightToLeftLayout from this value.
        /// </summary>
        public static bool IsRtl { get { return Lang == "he"; } }

        /// <summary>
        /// English is the reference table: T falls back to it for a key the active table lacks, and
        /// MissingKeys measures the other tables against its keys. The initializer calls
        /// Dictionary.Add, so a repeated key throws while the class is initialized, and the first
        /// use of Strings fails. A text with {0}, {1}... is formatted by T. For example,
        /// st_downloading expects three arguments: percent, megabytes received and total megabytes.
        /// </summary>
        static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "subtitle", "Game launcher" },
            { "username", "Username" },
            { "password", "Password" },
            { "remember", "Remember me" },
            { "u_journal", "Open the journal with U" },
            { "mute_login_music", "Mute the login screen music" },
            { "desktop_shortcut", "Desktop shortcut" },
            { "desktop_shortcut_tip", "Keep a Warcry shortcut to this launcher on the desktop." },
            { "use_dxvk", "Use DXVK (Vulkan)" },
            { "use_dxvk_tip", "Runs the game's Direct3D 9 through Vulkan. Applied at the next game start." },
            { "use_dxvk_off_tip", "Not available: no working Vulkan driver was found on this PC." },
            { "high_perf_gpu", "Use the high-performance graphics card" },
            { "high_perf_gpu_tip", "Asks Windows to run the game on the dedicated GPU of a laptop with two graphics chips." },
            { "gfx_aniso_tip", "Anisotropic filtering: sharper textures at a distance." },
            { "gfx_sharpen_tip", "Sharpening of the final image; 1 is the softest." },
            { "gfx_msaa_tip", "Multisample anti-aliasing: smoother edges, lower FPS." },
            { "gfx_lod_tip", "Texture LOD bias: higher steps keep distant textures sharper." },
            { "fullscreen", "Full screen" },
            { "windowmode", "Window" },
            { "borderless", "Borderless" },
            { "borderless_tip", "Full screen in a window without borders; switching to other programs is instant." },
            { "game_language", "Game language" },
            { "login", "Login" },
            { "retry", "Retry update" },
            { "register", "Create account" },
            { "verify", "Verify files" },
            { "lang_toggle", "English" },
            { "server", "Server" },
            { "checking", "checking..." },
            { "online", "online" },
            { "offline", "offline" },
            { "ready", "Ready." },
            { "st_connecting", "Connecting to the service..." },
            { "st_checking", "Checking files {0} / {1}" },
            { "st_downloading", "Downloading {0}% ({1} of {2} MB)" },
            { "st_selfupdate", "Updating the launcher..." },
            { "st_restarting", "Restarting the launcher..." },
            { "st_updated", "Up to date ({0} files updated)." },
            { "st_uptodate", "Up to date." },
            { "st_verify", "Logging in..." },
            { "st_launched", "Game launched." },
            { "registered_ok", "Account {0} created. Enter your password to log in." },
            { "err_fill", "Please fill in every field." },
            { "err_client_missing", "ClientV1.bin is missing from the game folder. Click Verify files." },
            { "err_av_blocked", "Your antivirus blocked the game. Open Windows Security > Virus & threat protection > Protection history, allow ClientV1.bin, then try again." },
            { "err_bad_reply", "The service sent an invalid answer." },
            { "err_bad_manifest", "The update list holds an invalid file path." },
            { "err_download_corrupt", "A downloaded file was damaged. Please try again." },
            { "err_file_in_use", "A game file is in use and cannot be replaced. Close the game and try again." },
            { "err_self_update", "The launcher could not update itself. Please restart it and try again." },
            { "err_network", "Cannot reach the service. Check your connection and try again." },
            { "err_no_service", "No service address is set: start the launcher with --service." },
            { "err_user_exists", "This username is already taken." },
            { "err_user_invalid", "Usernames are 1 to 15 letters, digits or _." },
            { "err_pw_short", "The password must be at least 6 characters." },
            { "err_bad_credentials", "Wrong username or password." },
            { "err_service", "The service refused the request ({0})." },
            { "err_pw_mismatch", "The two passwords differ." },
            { "reg_title", "Create account" },
            { "reg_password2", "Password again" },
            { "reg_create", "Create" },
        };

        /// <summary>
        /// Korean texts, looked up by the same keys as the English ones. A key missing here falls
        /// back to the English sentence, not to the raw key. The placeholders must use the same
        /// indexes as in English, because string.Format throws a FormatException for an index
        /// beyond the arguments that are passed.
        /// </summary>
        static readonly Dictionary<string, string> Ko = new Dictionary<string, string>
        {
            { "subtitle", "게임 런처" },
            { "username", "아이디" },
            { "password", "비밀번호" },
            { "remember", "아이디 저장" },
            { "u_journal", "U 키로 일지 열기" },
            { "mute_login_music", "로그인 화면 음악 끄기" },
            { "desktop_shortcut", "바탕 화면 바로 가기" },
            { "desktop_shortcut_tip", "바탕 화면에 이 런처의 Warcry 바로 가기를 둡니다." },
            { "use_dxvk", "DXVK 사용 (Vulkan)" },
            { "use_dxvk_tip", "게임의 Direct3D 9를 Vulkan으로 실행합니다. 다음 게임 시작부터 적용됩니다." },
            { "use_dxvk_off_tip", "사용할 수 없음: 이 PC에서 작동하는 Vulkan 드라이버를 찾지 못했습니다." },
            { "high_perf_gpu", "고성능 그래픽 카드 사용" },
            { "high_perf_gpu_tip", "그래픽 칩이 두 개인 노트북에서 게임을 전용 GPU로 실행하도록 Windows에 요청합니다." },
            { "gfx_aniso_tip", "비등방성 필터링: 먼 곳의 텍스처가 더 선명해집니다." },
            { "gfx_sharpen_tip", "최종 화면 선명화; 1이 가장 부드럽습니다." },
            { "gfx_msaa_tip", "멀티샘플 안티에일리어싱: 가장자리가 부드러워지고 FPS는 낮아집니다." },
            { "gfx_lod_tip", "텍스처 LOD 바이어스: 단계가 높을수록 먼 텍스처가 선명합니다." },
            { "fullscreen", "전체 화면" },
            { "windowmode", "창 모드" },
            { "borderless", "테두리 없음" },
            { "borderless_tip", "테두리 없는 창의 전체 화면; 다른 프로그램으로 바로 전환됩니다." },
            { "game_language", "게임 언어" },
            { "login", "로그인" },
            { "retry", "업데이트 다시 시도" },
            { "register", "계정 만들기" },
            { "verify", "파일 검사" },
            { "lang_toggle", "한국어" },
            { "server", "서버" },
            { "checking", "확인 중..." },
            { "online", "온라인" },
            { "offline", "오프라인" },
            { "ready", "준비 완료." },
            { "st_connecting", "서비스에 연결하는 중..." },
            { "st_checking", "파일 확인 중 {0} / {1}" },
            { "st_downloading", "다운로드 중 {0}% ({1} / {2} MB)" },
            { "st_selfupdate", "런처를 업데이트하는 중..." },
            { "st_restarting", "런처를 다시 시작하는 중..." },
            { "st_updated", "최신 상태입니다 (파일 {0}개 업데이트)." },
            { "st_uptodate", "최신 상태입니다." },
            { "st_verify", "로그인하는 중..." },
            { "st_launched", "게임이 시작되었습니다." },
            { "registered_ok", "{0} 계정이 만들어졌습니다. 비밀번호를 입력해 로그인하세요." },
            { "err_fill", "모든 칸을 입력하세요." },
            { "err_client_missing", "게임 폴더에 ClientV1.bin이 없습니다. 파일 검사를 누르세요." },
            { "err_av_blocked", "백신 프로그램이 Warcry 게임을 차단했습니다. Windows 보안 > 바이러스 및 위협 방지 > 보호 기록에서 ClientV1.bin을 허용한 뒤 다시 시도하세요." },
            { "err_bad_reply", "서비스가 잘못된 응답을 보냈습니다." },
            { "err_bad_manifest", "업데이트 목록에 잘못된 파일 경로가 있습니다." },
            { "err_download_corrupt", "받은 파일이 손상되었습니다. 다시 시도하세요." },
            { "err_file_in_use", "게임 파일이 사용 중이라 바꿀 수 없습니다. 게임을 닫고 다시 시도하세요." },
            { "err_self_update", "런처를 업데이트하지 못했습니다. 런처를 다시 시작한 뒤 시도하세요." },
            { "err_network", "서비스에 연결할 수 없습니다. 연결을 확인하고 다시 시도하세요." },
            { "err_no_service", "서비스 주소가 없습니다: --service 로 런처를 시작하세요." },
            { "err_user_exists", "이미 사용 중인 아이디입니다." },
            { "err_user_invalid", "아이디는 영문, 숫자, _ 로 1~15자입니다." },
            { "err_pw_short", "비밀번호는 6자 이상이어야 합니다." },
            { "err_bad_credentials", "아이디 또는 비밀번호가 틀렸습니다." },
            { "err_service", "서비스가 요청을 거부했습니다 ({0})." },
            { "err_pw_mismatch", "두 비밀번호가 다릅니다." },
            { "reg_title", "계정 만들기" },
            { "reg_password2", "비밀번호 확인" },
            { "reg_create", "만들기" },
        };

        /// <summary>
        /// Hebrew texts. While Lang is "he", IsRtl also makes every themed form right to left. The
        /// same keys and the same placeholder indexes as in the English table apply. A key absent
        /// here shows the English sentence inside the mirrored layout.
        /// </summary>
        static readonly Dictionary<string, string> He = new Dictionary<string, string>
        {
            { "subtitle", "משגר המשחק" },
            { "username", "שם משתמש" },
            { "password", "סיסמה" },
            { "remember", "זכור אותי" },
            { "u_journal", "פתח את היומן במקש U" },
            { "mute_login_music", "השתק את מוזיקת מסך הכניסה" },
            { "desktop_shortcut", "קיצור דרך בשולחן העבודה" },
            { "desktop_shortcut_tip", "שמור קיצור דרך של Warcry למשגר הזה בשולחן העבודה." },
            { "use_dxvk", "השתמש ב-DXVK ‏(Vulkan)" },
            { "use_dxvk_tip", "מריץ את Direct3D 9 של המשחק דרך Vulkan. חל בהפעלת המשחק הבאה." },
            { "use_dxvk_off_tip", "לא זמין: לא נמצא במחשב זה מנהל התקן Vulkan פועל." },
            { "high_perf_gpu", "השתמש בכרטיס הגרפי בעל הביצועים הגבוהים" },
            { "high_perf_gpu_tip", "מבקש מ-Windows להריץ את המשחק על המעבד הגרפי הייעודי במחשב נייד עם שני שבבים גרפיים." },
            { "gfx_aniso_tip", "סינון אנאיזוטרופי: מרקמים חדים יותר במרחק." },
            { "gfx_sharpen_tip", "חידוד התמונה הסופית; 1 הוא הרך ביותר." },
            { "gfx_msaa_tip", "החלקת קצוות MSAA: קצוות חלקים יותר, פחות FPS." },
            { "gfx_lod_tip", "הטיית LOD של מרקמים: שלבים גבוהים שומרים על מרקמים רחוקים חדים." },
            { "fullscreen", "מסך מלא" },
            { "windowmode", "חלון" },
            { "borderless", "ללא מסגרת" },
            { "borderless_tip", "מסך מלא בחלון ללא מסגרת; המעבר לתוכנות אחרות מיידי." },
            { "game_language", "שפת המשחק" },
            { "login", "כניסה" },
            { "retry", "נסה לעדכן שוב" },
            { "register", "צור חשבון" },
            { "verify", "בדוק קבצים" },
            { "lang_toggle", "עברית" },
            { "server", "שרת" },
            { "checking", "בודק..." },
            { "online", "מחובר" },
            { "offline", "לא מחובר" },
            { "ready", "מוכן." },
            { "st_connecting", "מתחבר לשירות..." },
            { "st_checking", "בודק קבצים {0} / {1}" },
            { "st_downloading", "מוריד {0}% ({1} מתוך {2} MB)" },
            { "st_selfupdate", "מעדכן את המשגר..." },
            { "st_restarting", "מפעיל מחדש את המשגר..." },
            { "st_updated", "מעודכן ({0} קבצים עודכנו)." },
            { "st_uptodate", "מעודכן." },
            { "st_verify", "נכנס..." },
            { "st_launched", "המשחק הופעל." },
            { "registered_ok", "החשבון {0} נוצר. הזן את הסיסמה כדי להיכנס." },
            { "err_fill", "נא למלא את כל השדות." },
            { "err_client_missing", "הקובץ ClientV1.bin חסר בתיקיית המשחק. לחץ על בדוק קבצים." },
            { "err_av_blocked", "האנטי-וירוס חסם את המשחק. פתח את אבטחת Windows > הגנה מפני וירוסים ואיומים > היסטוריית הגנה, אפשר את ClientV1.bin ונסה שוב." },
            { "err_bad_reply", "השירות שלח תשובה לא תקינה." },
            { "err_bad_manifest", "רשימת העדכון מכילה נתיב קובץ לא תקין." },
            { "err_download_corrupt", "קובץ שהורד פגום. נסה שוב." },
            { "err_file_in_use", "קובץ של המשחק בשימוש ולא ניתן להחליף אותו. סגור את המשחק ונסה שוב." },
            { "err_self_update", "המשגר לא הצליח לעדכן את עצמו. הפעל אותו מחדש ונסה שוב." },
            { "err_network", "לא ניתן להגיע לשירות. בדוק את החיבור ונסה שוב." },
            { "err_no_service", "לא הוגדרה כתובת שירות: הפעל את המשגר עם ‎--service." },
            { "err_user_exists", "שם המשתמש הזה כבר תפוס." },
            { "err_user_invalid", "שם משתמש הוא 1 עד 15 אותיות לטיניות, ספרות או _." },
            { "err_pw_short", "הסיסמה חייבת להכיל לפחות 6 תווים." },
            { "err_bad_credentials", "שם משתמש או סיסמה שגויים." },
            { "err_service", "השירות דחה את הבקשה ({0})." },
            { "err_pw_mismatch", "שתי הסיסמאות שונות." },
            { "reg_title", "צור חשבון" },
            { "reg_password2", "סיסמה שוב" },
            { "reg_create", "צור" },
        };

        /// <summary>
        /// Maps a language code to its table. Every code other than "ko" and "he" gets En,
        /// including null, an empty string and a differently cased code.
        /// </summary>
        static Dictionary<string, string> Table(string lang)
        {
            // Traced: Table("ko") gives Ko, Table("he") gives He, and both Table("fr") and
            // Table(null) give En.
            return lang == "ko" ? Ko : (lang == "he" ? He : En);
        }

        // The active language's text, else the English one, else the key itself; args fill
        // {0}, {1}... as string.Format does.
        public static string T(string key, params object[] args)
        {
            // Set by TryGetValue: a failed lookup leaves it null, and the next step overwrites it.
            string s;
            // The && stops after the first lookup that succeeds, so English is searched only when
            // the active table lacks the key. When the active table is already En, a miss simply
            // repeats the same lookup. Example: with Lang "ko", T("err_pw_short") finds the Korean
            // text; a key in no table, such as "err_foo", comes back as "err_foo", and
            // Theme.Describe detects that.
            if (!Table(Lang).TryGetValue(key, out s) && !En.TryGetValue(key, out s)) s = key;
            // A call without arguments gets an empty params array, so the text is returned as it
            // stands and its braces are never parsed. Example: T("st_checking", 3, 10) with Lang
            // "en" gives "Checking files 3 / 10". A text passed arguments must escape any literal
            // brace as {{ or }}, or string.Format throws.
            return args.Length > 0 ? string.Format(s, args) : s;
        }

        // English keys that the language's table does not translate.
        public static List<string> MissingKeys(string lang)
        {
            // Table("en") and any unknown code return En itself, so for those the result is always
            // empty.
            var t = Table(lang);
            // Keys stay in the order En enumerates them, so each missing key appears once.
            var missing = new List<string>();
            // Only English keys are tested. A key that a translation has but English lacks is not
            // reported, and a translated entry whose text equals the English one counts as
            // present.
            foreach (string k in En.Keys) if (!t.ContainsKey(k)) missing.Add(k);
            // An empty list means every English key has an entry in that language's table.
            return missing;
        }
    }
}
