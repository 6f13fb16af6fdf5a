/*
 * Maps lookup keys to display text in one of two interface languages, Traditional Chinese or
 * English, and maps file extensions to type keys that use the same tables. The current language is
 * a single piece of static state read by every lookup. `SetLang` changes it and raises
 * `LanguageChanged` so listeners can re-read their texts. `T` and `Fmt` serve single strings.
 * `ReportStrings` copies the report and type subset for the current language. `TypeKeyForExt`
 * turns an extension into a `t_` key that `T` can then turn into text. The two tables are private
 * and never written after initialization, so all access from outside goes through these methods.
 */
using System;
using System.Collections.Generic;

namespace DiskReport
{
    /// <summary>
    /// 介面語言。
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Raised with a null sender and empty args after the language has actually changed, never
        /// when `SetLang` is given the language already in use. The handlers run synchronously on
        /// the thread that called `SetLang`. Because the event is static, each subscriber stays
        /// referenced by this class until it unsubscribes.
        /// </summary>
        public static event EventHandler LanguageChanged;

        /// <summary>
        /// Starts as "zh-TW" and can only be changed by `SetLang`, which normalizes its input. So
        /// the value is always exactly "en" or "zh-TW", and the rest of the class relies on that by
        /// testing only for "en".
        /// </summary>
        public static string Lang { get; private set; } = "zh-TW";

        /// <summary>
        /// Switches the interface language. Any input other than the exact string "en" falls back
        /// to "zh-TW", so the call cannot leave `Lang` in a third state.
        /// </summary>
        public static void SetLang(string lang)
        {
            // The comparison is ordinal and case-sensitive. For example, "en" gives "en", but
            // "EN", "en-US", null and "" all give "zh-TW". A caller passing a culture name like
            // "en-US" therefore switches to Chinese rather than English.
            lang = lang == "en" ? "en" : "zh-TW";
            // This early return is what makes the event fire only on a real change. Calling
            // `SetLang("en")` twice raises `LanguageChanged` once, which spares listeners from
            // rebuilding their texts for nothing.
            if (Lang == lang) return;
            // The property is updated before the event is raised. Handlers that call `T` or read
            // `Lang` inside the event therefore already see the new language.
            Lang = lang;
            // The null-conditional invoke skips the call when nothing has subscribed. If a handler
            // throws, the exception propagates out of `SetLang` after `Lang` has already changed.
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Since `Lang` holds only "en" or "zh-TW", this is true exactly when the language is not
        /// English.
        /// </summary>
        public static bool IsZh { get { return Lang == "zh-TW"; } }

        /// <summary>
        /// Looks a key up in three steps. It tries the current language's table first, then the
        /// Chinese table, then returns the key unchanged. A call never yields null for a non-null
        /// key. In English mode, a key present only in the Chinese table comes back in Chinese, and
        /// an unknown key such as "no_such_key" comes back as "no_such_key" in either mode.
        /// </summary>
        public static string T(string key)
        {
            // `Lang` is "en" or "zh-TW", so this picks the English table for English and the
            // Chinese table otherwise.
            var d = (Lang == "en") ? En : Zh;
            string v;
            // A null key is not guarded here. `Dictionary.TryGetValue` throws
            // `ArgumentNullException` for it.
            if (d.TryGetValue(key, out v)) return v;
            // The Chinese table serves as the base for every fallback. In Chinese mode this
            // repeats the lookup that just missed, which can only miss again, so the result is the
            // key itself.
            return Zh.TryGetValue(key, out v) ? v : key;
        }

        /// <summary>
        /// Looks up the text with `T` and fills its numbered placeholders from `args`. For example,
        /// in English, `Fmt("status_fmt", 3, "1.2 MB")` gives "Selected: 3 objects | Total size:
        /// 1.2 MB".
        /// </summary>
        public static string Fmt(string key, params object[] args)
        {
            // `string.Format` throws `FormatException` if the text names a placeholder index
            // beyond the supplied arguments, such as {1} with one argument. Extra arguments are
            // ignored. When the key is missing, the key string itself becomes the format string.
            // Any literal brace added to a table value used here must be written doubled.
            return string.Format(T(key), args);
        }

        /// <summary>報告頁那一組（r_ 與 t_ 開頭）。</summary>
        public static Dictionary<string, string> ReportStrings()
        {
            // Only the current language's table is read. Unlike `T`, there is no fallback to
            // Chinese. A key present in the Chinese table but missing from the English one is
            // simply absent from the English result.
            var d = (Lang == "en") ? En : Zh;
            // A new dictionary is built on every call. The caller owns it and may change it
            // without affecting the private tables. Only string keys and values are copied, and
            // since they are immutable, nothing is shared in a way that matters.
            var r = new Dictionary<string, string>();
            // Keeps only keys starting with "r_" (report page texts) or "t_" (file type names), so
            // report code gets both its labels and the type names that `TypeKeyForExt` produces.
            // The one-argument `StartsWith` compares culture-sensitively, and the prefixes here
            // are plain ASCII.
            foreach (var kv in d)
                if (kv.Key.StartsWith("r_") || kv.Key.StartsWith("t_"))
                    r[kv.Key] = kv.Value;
            // The result holds one entry per matching key of the chosen table, with no duplicates,
            // because it is filled from a dictionary.
            return r;
        }

        /// <summary>
        /// Maps an extension, including its leading dot, to a type key. Every value is a "t_" key
        /// so `T` can translate it and `ReportStrings` includes its text. Lookups ignore case, so
        /// ".PDF" and ".pdf" both map to "t_pdf". The collection initializer calls `Add`, so a
        /// repeated extension would throw when the class is first used. A new entry's value also
        /// needs a matching key in the tables, or `T` returns the raw key as text.
        /// </summary>
        private static readonly Dictionary<string, string> ExtMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".doc","t_doc"},{ ".docx","t_doc"},{ ".odt","t_doc"},{ ".rtf","t_doc"},
            { ".xls","t_xls"},{ ".xlsx","t_xls"},{ ".ods","t_xls"},{ ".csv","t_xls"},
            { ".ppt","t_ppt"},{ ".pptx","t_ppt"},{ ".odp","t_ppt"},
            { ".pdf","t_pdf"},
            { ".txt","t_txt"},{ ".log","t_txt"},{ ".md","t_txt"},
            { ".lnk","t_lnk"},
            { ".jpg","t_img"},{ ".jpeg","t_img"},{ ".png","t_img"},{ ".gif","t_img"},{ ".bmp","t_img"},
            { ".webp","t_img"},{ ".tif","t_img"},{ ".tiff","t_img"},{ ".ico","t_img"},{ ".heic","t_img"},
            { ".raw","t_img"},{ ".cr2","t_img"},{ ".nef","t_img"},{ ".psd","t_img"},
            { ".mp4","t_vid"},{ ".avi","t_vid"},{ ".mkv","t_vid"},{ ".mov","t_vid"},{ ".wmv","t_vid"},
            { ".flv","t_vid"},{ ".webm","t_vid"},{ ".m4v","t_vid"},{ ".mpg","t_vid"},{ ".mpeg","t_vid"},
            { ".mp3","t_aud"},{ ".wav","t_aud"},{ ".flac","t_aud"},{ ".aac","t_aud"},{ ".m4a","t_aud"},
            { ".ogg","t_aud"},{ ".wma","t_aud"},
            { ".zip","t_arc"},{ ".rar","t_arc"},{ ".7z","t_arc"},{ ".tar","t_arc"},{ ".gz","t_arc"},
            { ".bz2","t_arc"},{ ".xz","t_arc"},
            { ".iso","t_dsk"},{ ".img","t_dsk"},{ ".vhd","t_dsk"},{ ".vhdx","t_dsk"},{ ".dmg","t_dsk"},
            { ".exe","t_app"},{ ".dll","t_app"},{ ".msi","t_app"},{ ".bat","t_app"},{ ".cmd","t_app"},
            { ".ps1","t_script"},{ ".py","t_script"},{ ".js","t_script"},{ ".html","t_html"},{ ".htm","t_html"},
            { ".css","t_script"},{ ".json","t_script"},{ ".xml","t_script"},{ ".ini","t_script"},
            { ".cs","t_script"},{ ".java","t_script"},{ ".sh","t_script"},{ ".c","t_script"},
            { ".cpp","t_script"},{ ".h","t_script"}
        };

        /// <summary>
        /// Returns a type key, not display text. Pass the result through `T` to get, for example,
        /// "Image" or 圖片. Any extension that is unmapped, missing or empty falls back to the
        /// generic "t_file".
        /// </summary>
        public static string TypeKeyForExt(string ext)
        {
            // Null and "" are handled before the dictionary lookup. Calling `ToLowerInvariant` on
            // null would throw, and an empty extension means a name without one.
            if (string.IsNullOrEmpty(ext)) return "t_file";
            string k;
            // The input must be a single dot-prefixed extension as stored in the map. For example,
            // ".JPG" is lowered to ".jpg" and gives "t_img". "jpg" without a dot, or ".tar.gz" as
            // one string, is not a key and gives "t_file", while ".gz" alone gives "t_arc".
            return ExtMap.TryGetValue(ext.ToLowerInvariant(), out k) ? k : "t_file";
        }

        /// <summary>
        /// Chinese texts, keyed by prefix group: toolbar and about box, tree columns, status bar,
        /// settings, export, folder browser, favourite locations, progress, context menu and header
        /// check, "t_" type names, and "r_" report texts. This table is also the fallback for every
        /// `T` lookup. Values with {0}, {1} and so on are meant for `Fmt` and need that many
        /// arguments. For example, "progress_count" needs two and "hdr_sum" needs five. "r_units"
        /// holds five unit names joined by "|", from bytes up to terabytes.
        /// </summary>
        private static readonly Dictionary<string, string> Zh = new Dictionary<string, string>
        {
            { "app_title","驗收清單生成工具" },
            { "tb_refresh","重新整理" },
            { "tb_settings","系統設定" },
            { "about_title","關於" },
            { "about_version","版本 {0}" },
            { "about_site","官網" },
            { "about_company","範例軟體" },
            { "about_close","關閉" },
            { "about_open_failed","開啟網頁失敗：" },
            { "tb_export","匯出" },

            { "col_name","名稱" },
            { "col_date","修改日期" },
            { "col_type","類型" },
            { "col_size","大小" },
            { "root_local_disks","本機磁碟" },
            { "node_unmounted_hint","" },

            { "status_path_none","尚未選取資料夾" },
            { "status_fmt","已勾選 {0} 個物件｜總大小 {1}" },
            { "status_computing","（計算中…）" },
            { "type_dir","資料夾" },

            { "settings_title","系統設定" },
            { "settings_lang","介面語言" },
            { "settings_lang_zh","繁體中文" },
            { "settings_lang_en","English" },
            { "settings_header","檔案標頭檢查（預設值）" },
            { "settings_header_desc","這裡只決定「匯出」對話框中該項的預設勾選，以及右鍵「檢查檔頭」的預設範圍與深度。每一次匯出都可以在匯出對話框裡改。比對檔案開頭（必要時含檔尾）與簽章表，找出副檔名與實際內容不符的檔案。會增加一些時間。提醒：它只驗證識別字（magic）的特性是否正確，並不代表檔案一定沒問題。" },
            { "hdr_group","檔案標頭檢查" },
            { "hdr_enable","這次匯出要檢查檔案標頭（報告會含狀態欄與圖示徽章）" },
            { "settings_favicon","瀏覽器分頁圖示（favicon，選填）" },
            { "settings_favicon_auto","未另行指定：自動把上面的 Logo 等比縮成 64×64 方形；也沒有 Logo 時使用 Folder-Info 商標。" },
            { "settings_favicon_hint","只影響報告（以及這個網頁）在瀏覽器分頁上的小圖示，不影響主視窗。建議用接近正方形的圖檔或 SVG，16×16 才清楚。留空則自動使用程式目錄下的 favicon.svg／favicon.png／favicon.ico。" },
            { "settings_favicon_wide","這個圖太寬（橫幅式商標）：縮到分頁的 16×16 會看不清楚，建議另選一張近正方形的圖作為分頁圖示。" },
            { "settings_logo","自訂 Logo" },
            { "settings_logo_pick","選擇圖片…" },
            { "settings_logo_path","Logo 檔案位置（可直接貼上路徑）" },
            { "settings_logo_apply","套用" },
            { "settings_logo_clear","清除" },
            { "settings_logo_none","（未設定，而且程式目錄下也沒有 logo.* 檔案）" },
            { "settings_logo_auto","未指定：自動使用程式目錄下的 {0}" },
            { "settings_favicon_auto2","未指定：自動使用程式目錄下的 {0}；沒有則把上面的 Logo 縮成方形，再沒有就用內建的 Folder-Info 商標。" },
            { "settings_config_path","設定存放在：{0}（語言、檢查預設、Logo 與分頁圖示的「路徑」都在這裡；圖片本身不會複製進設定檔）" },
            { "settings_use_logo","在程式與報告中使用 Logo" },
            { "settings_use_logo_hint","路徑留空＝自動採用程式目錄下的 logo.*（目前部署版就是那個 Contoso 商標）。要換圖就選別的檔案；要完全不用 Logo，取消上面的核取方塊即可，不必把圖檔刪掉。" },
            { "settings_use_logo_off","已取消：主視窗不顯示 Logo，匯出的報告也不會內嵌 Logo，同時也不加「點 Logo 開官網」的連結。分頁圖示（favicon）另有設定，不受影響。" },
            { "settings_logo_url","點 Logo 開啟的官網網址" },
            { "settings_logo_url_hint","匯出的報告與主視窗的 Logo 都變成可點，點了用系統預設瀏覽器開這個網址（報告裡另開新分頁）。留空＝不加連結；只接受 http:// 或 https://。" },
            { "logo_err_url","網址無效：必須以 http:// 或 https:// 開頭。" },
            { "logo_open_site","開啟官網：{0}" },
            { "settings_logo_hint","顯示在主視窗工具列右側、匯出報告中快速搜尋的右邊，以及報告在瀏覽器分頁上的圖示（會等比縮成方形；未設定 Logo 時分頁用 Folder-Info 商標）。支援 PNG、JPG、GIF、BMP、ICO，或內含點陣圖的 SVG（上限 4 MB）。留空則自動使用程式目錄下的 logo.png／logo.svg／logo.jpg…（找不到就不顯示）。" },
            { "settings_logo_applied","已套用：{0}" },
            { "settings_logo_vector","這是純向量 SVG：報告中會顯示，但主視窗無法呈現（WPF 不支援向量圖）。建議改用 PNG。" },
            { "logo_err_missing","找不到檔案" },
            { "logo_err_type","不支援的檔案格式" },
            { "logo_err_empty","檔案是空的" },
            { "logo_err_big","檔案過大（上限 {0} MB）" },
            { "settings_save_failed","設定無法儲存（{0}）：這個資料夾不可寫入。建議把程式搬到「文件」或「桌面」等位置後再使用。" },
            { "all_files","所有檔案" },
            { "nowritable_title","無法寫入這個位置" },
            { "nowritable_msg","目標位置不可寫入：\n{0}\n\n原因通常是資料夾權限，或程式存放在受限制的資料夾裡執行（這種情況即使以系統管理員身分執行也可能被拒）。\n\n要自動改用可寫的位置嗎？（依序嘗試：文件 → 桌面 → 程式所在資料夾）" },
            { "nowritable_switched","已改存到：{0}" },
            { "settings_ok","確定" },
            { "settings_cancel","取消" },

            { "export_title","匯出" },
            { "export_mode","輸出方式" },
            { "export_single","輸出成一個 HTML" },
            { "export_multiple","每個有勾選內容的分割區各一個 HTML" },
            { "export_location","儲存位置" },
            { "export_browse","選取…" },
            { "export_header_warn","注意：檔頭檢查已開啟，會讀取每個檔案的開頭，速度較慢。提醒：檔頭檢查只驗證檔案識別字（magic）的特性是否正確，並不代表檔案一定沒問題。" },
            { "btn_continue","繼續" },
            { "btn_back","返回" },
            { "export_err_location","請指定有效的儲存位置。" },
            { "export_err_nothing","沒有任何勾選可輸出。" },

            { "browse_title_folder","選取資料夾" },
            { "browse_title_save","選擇儲存位置" },
            { "browse_current","目前位置" },
            { "browse_goto","前往" },
            { "browse_up","上層" },
            { "browse_col","資料夾" },
            { "browse_newfolder","新增資料夾" },
            { "browse_create","建立" },
            { "browse_use","選取此位置" },
            { "browse_filename","檔名" },
            { "browse_err_emptyname","請輸入資料夾名稱。" },
            { "browse_err_create","無法建立資料夾：" },
            { "browse_err_filename","請輸入檔名。" },
            { "browse_err_path","無法開啟這個位置：" },
            { "browse_err_sel","請先選取一個資料夾位置。" },

            { "fav_label","常用位置" },
            { "fav_desktop","桌面" },
            { "fav_downloads","下載" },
            { "fav_docs","文件" },
            { "fav_thispc","本機磁碟（選磁碟機）" },

            { "progress_title","匯出中" },
            { "progress_count","{0} / {1}" },
            { "progress_scan","正在計算項目總數…" },
            { "progress_write","正在寫出報告…" },
            { "btn_stop","中斷" },
            { "done_title","匯出完成" },
            { "done_fmt","已輸出：" },
            { "cancelled_title","已中斷" },
            { "cancelled_msg","匯出已中斷，未完成的輸出檔已刪除。" },
            { "err_title","錯誤" },
            { "confirm_refresh_title","重新整理" },
            { "confirm_refresh_msg","重新整理會清除目前所有勾選，並從磁碟重新讀取。要繼續嗎？" },

            { "ctx_open","開啟" },
            { "ctx_check","勾選" },
            { "ctx_uncheck","取消勾選" },
            { "ctx_expand","展開" },
            { "ctx_collapse","摺疊" },
            { "ctx_refresh","重新整理這個資料夾" },
            { "ctx_copy","複製路徑" },
            { "ctx_hdr","檢查檔頭（這個項目）" },
            { "ctx_hdr_clear","清除檔頭檢查結果" },
            { "hdr_pass","通過" },
            { "hdr_fail","不符" },
            { "hdr_unknown","無法判斷" },
            { "hdr_err","讀取失敗" },
            { "hdr_none","未檢查" },
            { "hdr_col","狀態" },
            { "hdr_filter_label","檔頭狀態" },
            { "hdr_only_bad","僅顯示異常" },
            { "hdr_scope_label","檢查範圍" },
            { "hdr_scope_all","所有匯出檔案" },
            { "hdr_scope_top","僅選取節點的直接子項（快）" },
            { "hdr_deep_label","深度檢查（tar／iso／vhd 等大偏移簽章，較慢）" },
            { "hdr_parallel_label","平行讀取標頭（只在第一次大量讀檔時較快）" },
            { "hdr_threads_label","執行緒" },
            { "hdr_parallel_hint","檔頭檢查的時間都花在「生成清單」這一步（要逐個檔案讀開頭）。實測：資料已在 Windows 快取裡時，平行與循序一樣快（2.3 萬檔案 1.3–1.8s vs 1.5–1.6s）；只有第一次要從硬碟讀時，平行才明顯較快（約 3.6 倍）。傳統硬碟或 USB 不建議開。預設不勾，這個選擇會記起來。" },
            { "hdr_parallel","平行檢查標頭：" },
            { "export_create_label","報告包含建立時間（取消可讓報告變小）" },
            { "export_create_hint","取消後報告不再存每個檔案的「建立時間」：每個項目少一個 10 位時間戳（46 萬項目實測約省 9%），報告裡的「日期比對」選單也會跟著消失，日期篩選就只能用修改時間。這個選擇會記起來。" },
            { "hdr_sum","檔頭檢查：通過 {0}｜不符 {1}｜無法判斷 {2}｜讀取失敗 {3}｜未檢查 {4}" },
            { "hdr_sum_note","提醒：檔頭檢查只驗證檔案識別字（magic）的特性是否正確，並不代表檔案一定沒問題。\n它比對的是簽章與副檔名，不是完整性檢查、不是修復，也不是病毒掃描。" },
            { "hdr_actual","實際類型可能為" },
            { "hdr_table_info","簽章表：{0} 個副檔名、{1} 條簽章（來源：{2}）" },
            { "hdr_table_outdated","（file_signatures.json 的版本比內建簽章表舊，可能缺新格式）" },
            { "hdr_reason_noext","表內沒有這個副檔名的簽章（或此格式無 magic）" },
            { "hdr_reason_empty","檔案為空（0 bytes）" },
            { "hdr_reason_tooshort","檔案太短，無法容納 {0} bytes 的簽章" },
            { "hdr_reason_mismatch","檔頭與副檔名不符" },
            { "hdr_reason_link","連結（重新分析點）不開檔，不檢查檔頭" },
            { "hdr_tpl_old","（這是舊版範本；刪除 file_signatures.json 可取回內建的新範本）" },
            { "hdr_cached","已快取 {0} 筆檢查結果" },
            { "hdr_working","檢查檔頭中… {0}/{1}" },
            { "progress_hdr","檢查檔案標頭" },
            { "hdr_progress_title","檢查檔頭" },
            { "hdr_count_fmt","已檢查 {0}｜通過 {1}｜不符 {2}｜無法判斷 {3}｜讀取失敗 {4}" },
            { "hdr_cancelled","（已中止）" },
            { "ctx_reveal","在檔案總管中顯示" },

            { "t_dir","資料夾" },
            { "t_file","檔案" },
            { "t_link","連結" },
            { "t_link_broken","連結（目標不存在）" },
            { "t_doc","Word 文件" },
            { "t_xls","試算表" },
            { "t_ppt","簡報" },
            { "t_pdf","PDF 文件" },
            { "t_txt","文字檔" },
            { "t_lnk","捷徑" },
            { "t_img","圖片" },
            { "t_vid","影片" },
            { "t_aud","音訊" },
            { "t_arc","壓縮檔" },
            { "t_dsk","磁碟映像檔" },
            { "t_app","應用程式" },
            { "t_script","程式檔" },
            { "t_html","網頁" },
            { "status_folder_fmt","{0}｜{1} 個項目" },

            { "r_col_name","名稱" },
            { "r_col_date","修改日期" },
            { "r_totals_all","內容總計：{0} 個檔案｜{1} 個資料夾｜合計 {2}" },
            { "r_totals_part","小計 {0}｜{1} 個項目" },
            { "r_status_sub","含子項 {0} 個｜合計 {1}" },
            { "r_status_sum","結果合計 {0}" },
            { "r_made_by","由「驗收清單生成工具」產生 · 版本 {0} · 官網 {1}" },
            { "r_col_date_create","建立日期" },
            { "r_col_type","類型" },
            { "r_col_size","大小" },
            { "r_col_path","路徑" },
            { "r_quick","快速搜尋…" },
            { "r_adv","進階搜尋" },
            { "r_adv_title","進階搜尋條件" },
            { "r_adv_name_must","名稱必須包含" },
            { "r_adv_name_not","名稱不可包含" },
            { "r_adv_case","區分大小寫" },
            { "r_adv_incl_dirs","一併套用到資料夾" },
            { "r_adv_size","大小" },
            { "r_adv_min","下限" },
            { "r_adv_max","上限" },
            { "r_adv_time","時間" },
            { "r_adv_from","不早於（含當日）" },
            { "r_adv_to","不晚於（含當日）" },
            { "r_adv_conditions","生效條件（全部必須同時成立）：" },
            { "r_adv_date_field","日期比對" },
            { "r_adv_date_hint","日期格式：2026-01-31（也可寫 2026/1/31 或 20260131）。起日含當整日 00:00，迄日含當整日 23:59。" },
            { "r_adv_date_ph","例如 2026-01-31" },
            { "r_adv_close","關閉" },
            { "r_adv_all_must","皆須成立" },
            { "r_adv_baddate","日期格式無法辨識，這個條件沒有生效" },
            { "r_adv_none","未設定任何條件（列出所有項目）" },
            { "r_btn_run","搜尋" },
            { "r_btn_clear","清除條件" },
            { "r_status_objects","此資料夾有 {0} 個物件。" },
            { "r_status_search","進階搜尋結果：{0} 個。" },
            { "r_empty","這個資料夾是空的。" },
            { "r_checked","已檢查，開頭十六進位：" },
            { "r_unreadable","無法讀取：" },
            { "r_col_hdr","狀態" },
            { "r_hdr_pass","通過" },
            { "r_hdr_fail","不符" },
            { "r_hdr_unknown","無法判斷" },
            { "r_hdr_err","讀取失敗" },
            { "r_hdr_none","未檢查" },
            { "r_hdr_legend","檔頭檢查：綠=通過 紅=與副檔名不符 灰=無對應簽章 ⚠=讀取失敗" },
            { "r_hdr_note","提醒：檔頭檢查只驗證檔案識別字（magic）的特性是否正確，並不代表檔案一定沒問題" },
            { "r_hdr_note_long","檔頭檢查是把檔案開頭（必要時包含結尾）的簽章／magic number 與副檔名比對，用來找出副檔名與實際內容不符的檔案（改名、假檔案）。它不是完整性檢查、不是修復，也不是病毒掃描：標示「通過」的檔案仍可能損毀或不完整，「無法判斷」也不代表有問題。" },
            { "r_hdr_filter","檔頭狀態" },
            { "r_hdr_all","全部" },
            { "r_hdr_actual","實際類型可能為" },
            { "r_hdr_reason_noext","表內沒有這個副檔名的簽章（或此格式無 magic）" },
            { "r_hdr_reason_empty","檔案為空（0 bytes）" },
            { "r_hdr_reason_tooshort","檔案太短，無法容納 {0} bytes 的簽章" },
            { "r_hdr_reason_mismatch","檔頭與副檔名不符" },
            { "r_hdr_deep_off","深度檢查未開啟（tar/iso/vhd 等大偏移簽章未套用）" },
            { "r_selected","選取：" },
            { "r_time_mod","修改日期" },
            { "r_time_create","建立日期" },
            { "r_report_of","報告：" },
            { "r_expand_all","展開全部" },
            { "r_collapse_all","摺疊全部" },
            { "r_too_many","這個報告有 {0} 個資料夾，全部展開會讓瀏覽器變慢；請改用快速搜尋或逐層展開。" },
            { "r_back","回到瀏覽器模式" },
            { "r_units","B|KB|MB|GB|TB" },
            { "r_single_title","{0}（{1}）" },
        };

        /// <summary>
        /// English texts under the same keys as the Chinese table. A key left out here does not
        /// break `T`, which falls back to the Chinese text. It does drop out of the English
        /// `ReportStrings` result, so "r_" and "t_" keys added to the Chinese table also need an
        /// entry here for the report to stay complete. Placeholder numbers in each value should
        /// match those of the Chinese value with the same key, because callers pass one argument
        /// list to `Fmt` regardless of language.
        /// </summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "app_title","Acceptance Checklist Generator" },
            { "tb_refresh","Refresh" },
            { "tb_settings","Settings" },
            { "about_title","About" },
            { "about_version","Version {0}" },
            { "about_site","Website" },
            { "about_company","範例軟體" },
            { "about_close","Close" },
            { "about_open_failed","Could not open the web page:" },
            { "tb_export","Export" },

            { "col_name","Name" },
            { "col_date","Date modified" },
            { "col_type","Type" },
            { "col_size","Size" },
            { "root_local_disks","Local disks" },
            { "node_unmounted_hint","" },

            { "status_path_none","No folder selected" },
            { "status_fmt","Selected: {0} objects | Total size: {1}" },
            { "status_computing","(calculating…)" },
            { "type_dir","Folder" },

            { "settings_title","Settings" },
            { "settings_lang","Interface language" },
            { "settings_lang_zh","繁體中文" },
            { "settings_lang_en","English" },
            { "settings_header","Header check (default)" },
            { "settings_header_desc","This only sets the default for the checkbox in the Export dialog, and the default scope/depth for the right-click “Check header”. Each export can change it in the Export dialog. Compares each file’s head (and footer when needed) against the signature table to catch files whose extension does not match their content. Adds some time. Reminder: it only verifies the identifying signature (magic number); it does not guarantee the file is free of problems." },
            { "hdr_group","Header check" },
            { "hdr_enable","Check headers for this export (the report will include the status column and icon badges)" },
            { "settings_favicon","Browser tab icon (favicon, optional)" },
            { "settings_favicon_auto","Not set separately: the logo above is scaled into a 64×64 square automatically; with no logo, the Folder-Info mark is used." },
            { "settings_favicon_hint","Affects only the small icon on the browser tab for the report (and this web page), not the main window. A near-square image or SVG stays readable at 16×16. Leave it empty to pick up favicon.svg / favicon.png / favicon.ico from the program folder automatically." },
            { "settings_favicon_wide","This image is very wide (banner-style): it becomes unreadable at the tab’s 16×16. Pick a near-square image for the tab icon." },
            { "settings_logo","Custom logo" },
            { "settings_logo_pick","Choose image…" },
            { "settings_logo_path","Logo file path (you may paste a path here)" },
            { "settings_logo_apply","Apply" },
            { "settings_logo_clear","Remove" },
            { "settings_logo_none","(not set, and no logo.* file in the program folder either)" },
            { "settings_logo_auto","Not specified: automatically using {0} from the program folder" },
            { "settings_favicon_auto2","Not specified: automatically using {0} from the program folder; otherwise the logo above is squared, and if there is none, the built-in Folder-Info mark." },
            { "settings_logo_hint","Shown at the right end of the toolbar, next to the quick-find box in exported reports, and as the report’s browser-tab icon (scaled into a square; with no logo set the tab uses the Folder-Info mark). Supports PNG, JPG, GIF, BMP, ICO, or SVG that embeds a raster image (max 4 MB). Leave it empty to pick up logo.png / logo.svg … from the program folder automatically." },
            { "settings_config_path","Settings are stored in: {0} (language, check defaults, and the logo/tab-icon paths live here; the images themselves are not copied into the settings file)" },
            { "settings_use_logo","Use a logo in the app and reports" },
            { "settings_use_logo_hint","An empty path means the logo.* file next to the exe is picked up automatically (in the deployed copy that is the Contoso mark). Pick another file to replace it, or just uncheck the box above to disable the logo — no need to delete the image." },
            { "settings_use_logo_off","Turned off: the toolbar shows no logo, exported reports embed no logo, and the “click the logo to open the site” link is dropped too. The tab icon (favicon) has its own setting and is unaffected." },
            { "settings_logo_url","Website opened by clicking the logo" },
            { "settings_logo_url_hint","The logo in the exported report and in the main window becomes clickable and opens this address in the default browser (the report opens it in a new tab). Leave it empty for no link; only http:// or https:// is accepted." },
            { "logo_err_url","Invalid address: it must start with http:// or https://." },
            { "logo_open_site","Open website: {0}" },
            { "settings_logo_applied","In use: {0}" },
            { "settings_logo_vector","This is a vector-only SVG: reports will show it, but the main window cannot (WPF has no vector renderer). Use a PNG instead." },
            { "logo_err_missing","File not found" },
            { "logo_err_type","Unsupported file type" },
            { "logo_err_empty","The file is empty" },
            { "logo_err_big","File too large (max {0} MB)" },
            { "settings_save_failed","Settings could not be saved ({0}): this folder is not writable. Move the program somewhere else, such as Documents or Desktop." },
            { "all_files","All files" },
            { "nowritable_title","This location cannot be written" },
            { "nowritable_msg","The target location is not writable:\n{0}\n\nThis is usually a folder permission, or the program running from a restricted folder (in that case it can be denied even as administrator).\n\nSwitch to a writable location automatically? (tried in order: Documents → Desktop → the program’s own folder)" },
            { "nowritable_switched","Switched to: {0}" },
            { "settings_ok","OK" },
            { "settings_cancel","Cancel" },

            { "export_title","Export" },
            { "export_mode","Output" },
            { "export_single","A single HTML file" },
            { "export_multiple","One HTML per partition that has selected content" },
            { "export_location","Save location" },
            { "export_browse","Browse…" },
            { "export_header_warn","Note: header check is on. The beginning of every file will be read, which is slower. Reminder: the header check only verifies each file’s identifying signature (magic number); it does not guarantee the file is free of problems." },
            { "btn_continue","Continue" },
            { "btn_back","Back" },
            { "export_err_location","Please specify a valid save location." },
            { "export_err_nothing","There is nothing selected to export." },

            { "browse_title_folder","Select folder" },
            { "browse_title_save","Choose save location" },
            { "browse_current","Current location" },
            { "browse_goto","Go" },
            { "browse_up","Up" },
            { "browse_col","Folder" },
            { "browse_newfolder","New folder" },
            { "browse_create","Create" },
            { "browse_use","Use this location" },
            { "browse_filename","File name" },
            { "browse_err_emptyname","Please enter a folder name." },
            { "browse_err_create","Cannot create folder: " },
            { "browse_err_filename","Please enter a file name." },
            { "browse_err_path","Cannot open this location: " },
            { "browse_err_sel","Please pick a folder location first." },

            { "fav_label","Frequently used" },
            { "fav_desktop","Desktop" },
            { "fav_downloads","Downloads" },
            { "fav_docs","Documents" },
            { "fav_thispc","Drives (pick a drive)" },

            { "progress_title","Exporting" },
            { "progress_count","{0} / {1}" },
            { "progress_scan","Counting items…" },
            { "progress_write","Writing reports…" },
            { "btn_stop","Stop" },
            { "done_title","Export complete" },
            { "done_fmt","Written:" },
            { "cancelled_title","Cancelled" },
            { "cancelled_msg","The export was cancelled. Incomplete output files were removed." },
            { "err_title","Error" },
            { "confirm_refresh_title","Refresh" },
            { "confirm_refresh_msg","Refresh clears all current selections and re-reads the disks. Continue?" },

            { "ctx_open","Open" },
            { "ctx_check","Check" },
            { "ctx_uncheck","Uncheck" },
            { "ctx_expand","Expand" },
            { "ctx_collapse","Collapse" },
            { "ctx_refresh","Refresh this folder" },
            { "ctx_copy","Copy path" },
            { "ctx_hdr","Check header (this item)" },
            { "ctx_hdr_clear","Clear header results" },
            { "hdr_pass","OK" },
            { "hdr_fail","Mismatch" },
            { "hdr_unknown","No signature" },
            { "hdr_err","Read error" },
            { "hdr_none","Not checked" },
            { "hdr_col","Header" },
            { "hdr_filter_label","Header status" },
            { "hdr_only_bad","Problems only" },
            { "hdr_scope_label","Check scope" },
            { "hdr_scope_all","All exported files" },
            { "hdr_scope_top","Only direct children of the checked items (fast)" },
            { "hdr_deep_label","Deep check (large-offset signatures: tar/iso/vhd; slower)" },
            { "hdr_parallel_label","Read headers in parallel (only helps on the first big read)" },
            { "hdr_threads_label","Threads" },
            { "hdr_parallel_hint","All header-check time lands in the “building the list” stage, because that is where each file’s head is read. Measured: once the data is in the Windows file cache, parallel and serial are equally fast (23,000 files: 1.3–1.8s vs 1.5–1.6s); parallel is only clearly faster (about 3.6×) when the files are being read from disk for the first time. Not recommended on spinning disks or USB. Off by default; the choice is remembered." },
            { "hdr_parallel","Checking headers in parallel:" },
            { "export_create_label","Include creation time in the report (unchecking makes it smaller)" },
            { "export_create_hint","Without it the report no longer stores each file’s creation time: each item saves a 10-digit timestamp (measured about 9% smaller on 460k items), the “Filter by date” control disappears from the report, and date filtering then uses the modified time only. This choice is remembered." },
            { "hdr_sum","Header check: OK {0} | mismatch {1} | no signature {2} | read error {3} | not checked {4}" },
            { "hdr_sum_note","Reminder: the header check only verifies each file’s identifying signature (magic number); it does not guarantee the file is free of problems.\nIt compares signatures with extensions — it is not an integrity check, not a repair, and not a virus scan." },
            { "hdr_actual","appears to be" },
            { "hdr_table_info","Signature table: {0} extensions, {1} patterns (source: {2})" },
            { "hdr_table_outdated","(file_signatures.json is older than the built-in table and may lack newer formats)" },
            { "hdr_reason_noext","No signature for this extension (or the format has no magic)" },
            { "hdr_reason_empty","File is empty (0 bytes)" },
            { "hdr_reason_tooshort","File is shorter than the {0}-byte signature" },
            { "hdr_reason_mismatch","Header does not match the extension" },
            { "hdr_reason_link","Link (reparse point): not opened, header not checked" },
            { "hdr_tpl_old","(this is an older template; delete file_signatures.json to get the built-in one)" },
            { "hdr_cached","{0} cached results" },
            { "hdr_working","Checking headers… {0}/{1}" },
            { "progress_hdr","Checking file headers" },
            { "hdr_progress_title","Check Header" },
            { "hdr_count_fmt","checked {0} | pass {1} | mismatch {2} | unknown {3} | read error {4}" },
            { "hdr_cancelled","(cancelled)" },
            { "ctx_reveal","Show in Explorer" },

            { "t_dir","Folder" },
            { "t_file","File" },
            { "t_link","Link" },
            { "t_link_broken","Link (target missing)" },
            { "t_doc","Word document" },
            { "t_xls","Spreadsheet" },
            { "t_ppt","Presentation" },
            { "t_pdf","PDF document" },
            { "t_txt","Text file" },
            { "t_lnk","Shortcut" },
            { "t_img","Image" },
            { "t_vid","Video" },
            { "t_aud","Audio" },
            { "t_arc","Archive" },
            { "t_dsk","Disk image" },
            { "t_app","Application" },
            { "t_script","Program file" },
            { "t_html","Web page" },
            { "status_folder_fmt","{0} | {1} items" },

            { "r_col_name","Name" },
            { "r_col_date","Modified" },
            { "r_totals_all","Content total: {0} files｜{1} folders｜{2} in all" },
            { "r_totals_part","subtotal {0}｜{1} items" },
            { "r_status_sub","including sub-items {0}｜{1} in all" },
            { "r_status_sum","results total {0}" },
            { "r_made_by","Produced by Disk Inventory Report · version {0} · website {1}" },
            { "r_col_date_create","Created" },
            { "r_col_type","Type" },
            { "r_col_size","Size" },
            { "r_col_path","Path" },
            { "r_quick","Quick find…" },
            { "r_adv","Advanced search" },
            { "r_adv_title","Advanced search" },
            { "r_adv_name_must","Name must contain" },
            { "r_adv_name_not","Name must not contain" },
            { "r_adv_case","Case sensitive" },
            { "r_adv_incl_dirs","Also apply to folders" },
            { "r_adv_size","Size" },
            { "r_adv_min","min" },
            { "r_adv_max","max" },
            { "r_adv_time","Time" },
            { "r_adv_from","Not earlier than (whole day)" },
            { "r_adv_to","Not later than (whole day)" },
            { "r_adv_conditions","Active criteria (all must match):" },
            { "r_adv_date_field","Filter by date" },
            { "r_adv_date_hint","Date format: 2026-01-31 (2026/1/31 or 20260131 also work). The start day counts from 00:00 and the end day counts through 23:59." },
            { "r_adv_date_ph","e.g. 2026-01-31" },
            { "r_adv_close","Close" },
            { "r_adv_all_must","all must match" },
            { "r_adv_baddate","The date could not be understood, so this criterion was not applied" },
            { "r_adv_none","No criteria set (listing everything)" },
            { "r_btn_run","Search" },
            { "r_btn_clear","Clear" },
            { "r_status_objects","{0} objects in directory." },
            { "r_status_search","Advanced search results: {0}." },
            { "r_empty","This folder is empty." },
            { "r_checked","Checked, first bytes in hex: " },
            { "r_unreadable","Cannot read: " },
            { "r_col_hdr","Header" },
            { "r_hdr_pass","OK" },
            { "r_hdr_fail","Mismatch" },
            { "r_hdr_unknown","No signature" },
            { "r_hdr_err","Read error" },
            { "r_hdr_none","Not checked" },
            { "r_hdr_legend","Header check: green=OK red=mismatched with extension gray=no signature ⚠=read error" },
            { "r_hdr_note","Note: the header check only verifies the file’s identifying signature (magic number); it does not guarantee the file is free of problems" },
            { "r_hdr_note_long","The header check compares the signature (magic number) at the start of a file — and at its end when needed — with the extension, to catch files whose extension does not match their content (renamed or fake files). It is not an integrity check, not a repair, and not a virus scan: a file marked OK may still be damaged or incomplete, and “unknown” does not mean there is a problem." },
            { "r_hdr_filter","Header status" },
            { "r_hdr_all","All" },
            { "r_hdr_actual","Appears to be" },
            { "r_hdr_reason_noext","No signature for this extension (or the format has no magic)" },
            { "r_hdr_reason_empty","File is empty (0 bytes)" },
            { "r_hdr_reason_tooshort","File is shorter than the {0}-byte signature" },
            { "r_hdr_reason_mismatch","Header does not match the extension" },
            { "r_hdr_deep_off","Deep check off (large-offset signatures such as tar/iso/vhd not applied)" },
            { "r_selected","Selected: " },
            { "r_time_mod","Modified" },
            { "r_time_create","Created" },
            { "r_report_of","Report: " },
            { "r_expand_all","Expand all" },
            { "r_collapse_all","Collapse all" },
            { "r_too_many","This report has {0} folders; expanding all of them would slow the browser down. Use quick find or expand level by level instead." },
            { "r_back","Back to browse mode" },
            { "r_units","B|KB|MB|GB|TB" },
            { "r_single_title","{0} ({1})" },
        };
    }
}
