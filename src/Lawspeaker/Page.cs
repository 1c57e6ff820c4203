/*
 * Loads the editor HTML from an embedded resource on first access, replaces its {{NAV_STYLE}} and
 * {{NAV}} placeholders, and caches the result in s_html. If reading fails, the error is logged and
 * a short fallback page is cached in its place. Either way, later calls return the cached text
 * without reading again.
 */
using System;
using System.IO;
using System.Reflection;

namespace Lawspeaker
{
    // The editor page. It lives in Page.html as one self-contained file (styles, small script and
    // markup together) and is compiled in as a resource.
    public static class Page
    {
        /// <summary>
        /// This must match the manifest resource name that the build gives Page.html.
        /// </summary>
        private const string ResourceName = "Lawspeaker.Page.html";

        private static string s_html;

        public static string Html
        {
            get
            {
                if (s_html != null)
                    return s_html;

                try
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                    {
                        // GetManifestResourceStream returns null for an unknown name. Throwing
                        // here sends that case to the fallback page below.
                        if (stream == null)
                            throw new InvalidOperationException("missing embedded resource " + ResourceName);
                        // After the page is read, {{NAV_STYLE}} is replaced with fixed CSS for the
                        // top navigation strip and {{NAV}} with the markup from
                        // WebNav.Html("lawspeaker").
                        using (StreamReader reader = new StreamReader(stream))
                            s_html = reader.ReadToEnd();
                    }
                    // The hub strip, substituted at serve time.
                    s_html = s_html.Replace("{{NAV_STYLE}}",
                        "nav.top{position:sticky;top:0;z-index:20;font-family:Segoe UI,Arial,sans-serif;"
                        + "background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;"
                        + "display:flex;align-items:center;gap:6px;flex-wrap:wrap}\n"
                        + "nav.top .brand{color:#7f8fa0;font-size:11px;text-transform:uppercase;"
                        + "letter-spacing:.6px;margin-right:8px}\n"
                        + "nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;"
                        + "border-radius:5px}\n"
                        + "nav.top a:hover{background:#1a2530}\n"
                        + "nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n")
                      .Replace("{{NAV}}", MelvoVia.Web.WebNav.Html("lawspeaker"));
                }
                catch (Exception ex)
                {
                    // Log is checked because Html may be read when the plugin's logger is not set.
                    if (LawspeakerPlugin.Log != null)
                        LawspeakerPlugin.Log.LogError("Lawspeaker: the editor page could not be read: " + ex.Message);
                    // The fallback is stored in s_html, so a failed read is not retried on later
                    // requests.
                    s_html = "<!DOCTYPE html><html><body style='background:#161a20;color:#e6e1d6;"
                        + "font:14px Segoe UI,sans-serif;padding:24px'>The editor page could not be loaded."
                        + " See the BepInEx log.</body></html>";
                }
                return s_html;
            }
        }
    }
}
