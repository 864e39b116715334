/*
 * Translates the client's Korean messages to English when the portal language starts with "en",
 * and keeps the Korean text for other languages or strings it has no entry for. WebScript is page
 * script that reports the document's lang attribute to the host through the WebView2 message
 * channel.
 */
using System.Collections.Generic;
using System.Windows.Forms;

internal static class PortalLocale {
    private static string language = "ko";
    private static readonly Dictionary<string, string> English = new Dictionary<string, string> {
        { "웹 화면이 연결되어 있습니다. 화면 오른쪽 위 'PC 유지' 또는 '종료' 버튼을 먼저 눌러 주세요.", "The web screen is connected. Press 'Keep PC' or 'Exit' at the top right of the screen first." },
        { "종료 선택 화면을 준비 중입니다. 잠시 후 다시 시도해 주세요.", "The exit options are still being prepared. Please try again in a moment." },
        { "종료 선택 화면을 열지 못했습니다. 연결 상태를 확인하고 다시 시도해 주세요.", "Could not open the exit options. Check your connection and try again." },
        { "피시방 종료", "Close PC Bang" }
    };
    /// <summary>
    /// Null or empty keeps the previous language, which starts as Korean.
    /// </summary>
    public static void Set(string value) { if (!string.IsNullOrEmpty(value)) language = value; }
    internal static string Text(string korean) {
        string english;
        // The prefix test ignores case, so "en", "en-US" and "EN-gb" all switch; the lookup needs
        // the exact Korean text.
        return language.ToLowerInvariant().StartsWith("en") && English.TryGetValue(korean, out english) ? english : korean;
    }
    public static void Show(IWin32Window owner, string text, string caption) {
        MessageBox.Show(owner, Text(text), Text(caption));
    }
    /// <summary>
    /// Sends once on DOMContentLoaded, then on each change to the lang attribute, skipping a value
    /// equal to the last one sent.
    /// </summary>
    public static string WebScript() {
        return "(function(){var last;function send(){var lang=document.documentElement&&document.documentElement.lang;" +
            "if(!lang||lang===last||!window.chrome||!window.chrome.webview)return;last=lang;window.chrome.webview.postMessage({type:'portal-language',language:lang});}" +
            "window.addEventListener('DOMContentLoaded',function(){send();new MutationObserver(send).observe(document.documentElement,{attributes:true,attributeFilter:['lang']});});})();";
    }
}
