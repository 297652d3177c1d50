/*
 * Sends a form-encoded POST and returns the response body decoded with the caller's encoding, and
 * reads single values out of semicolon-delimited reply text. GetWebPostResult gives four listed
 * URLs an alternate host and allows one retry against it, either when the first attempt throws or
 * when it returns an empty body. Any other URL gets exactly one attempt.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

namespace J3Main.Modules
{
    internal class NetUtil
    {
        public static string GetWebPostResult(string _url, string _postdata, Encoding _writeEncode, Encoding _readEncode, bool _isShowMessageBox = true)
        {
            // try_count is bumped on each failure, and only the bump to 2 switches to the
            // alternate URL, so at most two requests are made.
            int try_count = 1;
            bool allow_retry = false;

            string result = string.Empty;

            string url = _url;
            string url_sub = string.Empty;

            #region Special Url
            switch (url) {
                // login
                case "https://was.vendor.example/login/cs_login_v2.php": url_sub = "https://was2.vendor.example/login/cs_login_v2.php"; allow_retry = true; break;
                // svc_stat
                case "http://was.vendor.example/api/get_svc_state.php": url_sub = "http://was2.vendor.example/api/get_svc_state.php"; allow_retry = true; break;
                // bug_version
                case "http://was.vendor.example/api/get_bug_ver_check.php": url_sub = "http://was2.vendor.example/api/get_bug_ver_check.php"; allow_retry = true; break;
                case "http://was.vendor.example/login/web_membinfo.php": url_sub = "http://was2.vendor.example/login/web_membinfo.php"; allow_retry = true; break;
            }
            #endregion

            while (true)
            {
				try
				{
					byte[] encodedBytes = _writeEncode.GetBytes(_postdata);
					WebRequest req = WebRequest.Create(url);
					req.Method = "POST";

					req.ContentType = "application/x-www-form-urlencoded";
					req.ContentLength = encodedBytes.Length;
					Stream st1 = req.GetRequestStream();
					st1.Write(encodedBytes, 0, encodedBytes.Length);
					st1.Close();

					WebResponse resp = req.GetResponse();

					Stream st2 = resp.GetResponseStream();
					StreamReader sr = new StreamReader(st2, _readEncode);

					result = sr.ReadToEnd();

					sr.Close();
					st2.Close();
					resp.Close();
                        
				}
				catch (System.Exception)
				{
                    if (allow_retry)
                    {
                        try_count++;
                        if (try_count == 2)
                        {
                            url = url_sub;
                            continue;
                        }
                    }   

                    // Once no retry is left, any exception yields an empty string instead of
                    // propagating.
                    return String.Empty;
				}
                // An empty body from a retryable URL also counts as a failure; on the second
                // attempt try_count reaches 3 and the empty result is returned.
                if (allow_retry && result == String.Empty ) {
                    try_count++;
                    if (try_count != 2) return result;

                    url = url_sub;
                    continue;
                }

                break;
            }
                       
			return result;
        }

        public static string WebResultParseData(string resultAllText, string skey)
        {
            // The key must be preceded by a semicolon, so a key at the very start of the text is
            // not found. For example, ';a=1;b=22' with key 'b' finds ';b=' at 4 and moves past the
            // semicolon, key and '=' to 7. With no later ';', the end is the length 9, so it
            // returns '22'.
            int idx = resultAllText.IndexOf(String.Format(";{0}=", skey));
            if (idx == -1) return String.Empty;

            idx += skey.Length + 2;
            if (idx >= resultAllText.Length) return String.Empty;

            int idx2 = resultAllText.IndexOf(";", idx);
            if (idx2 == -1) idx2 = resultAllText.Length;

            // 세미콜론 사이가 비어있을 경우
            if (idx == idx2) return String.Empty;

            return resultAllText.Substring(idx, idx2 - idx);
        }
    }
}
