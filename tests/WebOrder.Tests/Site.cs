/*
 * Gives the tests one shared way into the running program: its address, its WebConfig.ini and its
 * database, plus a Browser that drives OrderPage.aspx through raw HTTP. Site's static constructor
 * points WebConfigINI at the folder found above the test binaries and builds the connection string
 * from it, so Query, Scalar and Execute reach the same database as the site. Browser keeps the
 * last page's address and HTML between calls. Post rebuilds the form from that HTML, so every Post
 * needs an Open or an earlier Post first. Test parallelization is off because all tests share this
 * one database and ini file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using GarreDor.Common;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebOrder.Tests
{
    /// <summary>The started program: its address, its WebConfig.ini and its database.</summary>
    public static class Site
    {
        /// <summary>
        /// Fixed local address; the program must already be listening there before any test runs.
        /// </summary>
        public const String Url = "http://127.0.0.1:8080/";
        /// <summary>
        /// Field initializers run before the static constructor, so Root and Ini are set by the
        /// time it uses them.
        /// </summary>
        public static readonly String Root = FindRoot();
        public static readonly String Ini = Path.Combine(Root, "WebConfig.ini");

        static Site()
        {
            // Has to come first, because DatabaseConnetion reads the connection settings from the
            // ini at that path.
            UsePath(Root);
            GlobalVariables.ConnectionString = WebConfigINI.DatabaseConnetion(WebConfigINI.SectionName.WebOrderConnection);
            GlobalVariables.TranYear = "2026_2027";
        }

        /// <summary>
        /// Walks up from the test binaries' folder, one parent at a time, to the first folder that
        /// contains WebConfig.ini. Finding the file is the loop's only exit, so the tests must run
        /// from somewhere beneath that folder.
        /// </summary>
        private static String FindRoot()
        {
            String dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "WebConfig.ini")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        /// <summary>Points WebConfigINI at a folder, as the site's folder above would.</summary>
        public static void UsePath(String folder)
        {
            // Sets WebConfigINI's private static _path by reflection, so it must keep a static
            // non-public field with exactly that name.
            typeof(WebConfigINI).GetField("_path", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, folder);
        }

        public static DataTable Query(String sql, params Object[] values)
        {
            DataSet ds = new DataSet();
            using (var con = new System.Data.SqlClient.SqlConnection(GlobalVariables.ConnectionString))
            using (var cmd = new System.Data.SqlClient.SqlCommand(sql, con))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                new System.Data.SqlClient.SqlDataAdapter(cmd).Fill(ds);
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// Runs through the program's own DatabaseUtil rather than the connection Query opens.
        /// </summary>
        public static void Execute(String sql)
        {
            new DatabaseUtil().ExecuteStatement(sql);
        }

        /// <summary>
        /// Takes the first column of the first row as an int; an empty result throws.
        /// </summary>
        public static int Scalar(String sql, params Object[] values)
        {
            return Convert.ToInt32(Query(sql, values).Rows[0][0]);
        }

        /// <summary>Runs the action with one WebConfig.ini setting changed (null leaves it out), then puts the file back.</summary>
        public static void WithSetting(String key, String value, Action action)
        {
            String original = File.ReadAllText(Ini);
            try
            {
                // Every line that starts with key= is replaced. A null value turns the line into
                // an empty one, so the setting reads as absent.
                File.WriteAllText(Ini, Regex.Replace(original, "^" + key + "=.*$", value == null ? "" : key + "=" + value, RegexOptions.Multiline));
                action();
            }
            finally
            {
                // The finally block restores the original text even when an assertion inside the
                // action throws.
                File.WriteAllText(Ini, original);
            }
        }

        /// <summary>
        /// Does not check the status, so callers like the fault test can inspect a 500. The JSON
        /// body is sent only when one is given.
        /// </summary>
        public static HttpResponseMessage Send(String method, String path, String json = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(new HttpMethod(method), Url + path);
                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                return client.SendAsync(request).Result;
            }
        }

        public static JToken Json(String method, String path, String json = null)
        {
            HttpResponseMessage response = Send(method, path, json);
            String body = response.Content.ReadAsStringAsync().Result;
            // Any non-success status fails the test with the response body as the message.
            Assert.True(response.IsSuccessStatusCode, body);
            return JToken.Parse(body);
        }
    }

    /// <summary>A browser on OrderPage.aspx: keeps cookies, follows redirects and posts the form back with its hidden fields.</summary>
    public class Browser
    {
        /// <summary>
        /// Sent by hand on every request because automatic cookie handling is off. A Set-Cookie
        /// with the same name replaces the earlier value.
        /// </summary>
        public readonly Dictionary<String, String> Cookies = new Dictionary<String, String>();
        public String Html;
        public String Address;

        public Browser(String session)
        {
            // Starts from a given WOSession value instead of one the site hands out.
            Cookies["WOSession"] = session;
        }

        /// <summary>
        /// The query string is added unchanged, so it must start with its own question mark.
        /// </summary>
        public Browser Open(String query = "")
        {
            return Request(HttpMethod.Get, Site.Url + "OrderPage.aspx" + query, null);
        }

        /// <summary>Posts the form as it stands, with the given fields changed; a button is posted by its name, other controls as __EVENTTARGET.</summary>
        public Browser Post(String target, params String[] fields)
        {
            // Collects only hidden and text inputs, with an input that has no type counted as
            // text. Other input types are not posted.
            Dictionary<String, String> form = new Dictionary<String, String>();
            foreach (Match input in Regex.Matches(Html, "<input[^>]*>"))
            {
                String name = Attribute(input.Value, "name");
                String type = Attribute(input.Value, "type") ?? "text";
                if (name != null && (type == "hidden" || type == "text"))
                {
                    form[name] = WebUtility.HtmlDecode(Attribute(input.Value, "value") ?? "");
                }
            }
            foreach (Match select in Regex.Matches(Html, "<select name=\"([^\"]+)\".*?</select>", RegexOptions.Singleline))
            {
                // Only an option written exactly with selected="selected" before value counts; a
                // select with no such option posts an empty string.
                Match selected = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                form[select.Groups[1].Value] = selected.Success ? selected.Groups[1].Value : "";
            }
            // Fields are name and value pairs that override what the page held, so an odd count
            // throws on the missing value.
            for (int i = 0; i < fields.Length; i += 2)
            {
                form[fields[i]] = fields[i + 1];
            }
            // A name starting with btn is posted as a clicked button (any value will do). Anything
            // else goes in as __EVENTTARGET, as a control's own postback would.
            if (target.StartsWith("btn"))
            {
                form[target] = "x";
            }
            else
            {
                form["__EVENTTARGET"] = target;
            }
            // Posts back to the address the current page came from, which after a redirect is the
            // final one.
            return Request(HttpMethod.Post, Address, new FormUrlEncodedContent(form));
        }

        private Browser Request(HttpMethod method, String address, HttpContent content)
        {
            // Turning off cookies and redirects lets this method keep the cookie jar itself and
            // see each 302.
            using (var client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }))
            {
                var request = new HttpRequestMessage(method, address) { Content = content };
                request.Headers.Add("Cookie", String.Join("; ", Cookies.Select(c => c.Key + "=" + c.Value)));
                HttpResponseMessage response = client.SendAsync(request).Result;
                IEnumerable<String> setCookies;
                if (response.Headers.TryGetValues("Set-Cookie", out setCookies))
                {
                    foreach (String cookie in setCookies)
                    {
                        // Only the name=value part before the first semicolon is kept, and it is
                        // split at the first equals sign.
                        String pair = cookie.Split(';')[0];
                        Cookies[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
                    }
                }
                // Address and Html are updated before the redirect check, so a redirected page
                // replaces them again.
                Address = address;
                Html = response.Content.ReadAsStringAsync().Result;
                if ((int)response.StatusCode == 302)
                {
                    // The Location is resolved against the current address, so relative redirects
                    // work. Only 302 is followed, always as a GET without a body.
                    return Request(HttpMethod.Get, new Uri(new Uri(address), response.Headers.Location).ToString(), null);
                }
                // Any status other than 2xx or 302 fails the test with the page HTML as the
                // message.
                Assert.True(response.IsSuccessStatusCode, Html);
                return this;
            }
        }

        private static String Attribute(String tag, String name)
        {
            // Matches only a double-quoted attribute preceded by a space; single-quoted or
            // unquoted attributes give null.
            Match m = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>The text of a label, or null when the page doesn't show it.</summary>
        public String Text(String id)
        {
            // Captures text only up to the first tag, so a label containing markup is not matched
            // and gives null.
            Match m = Regex.Match(Html, "<span id=\"" + id + "\"[^>]*>([^<]*)</span>");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        public String Value(String id)
        {
            Match m = Regex.Match(Html, "<input[^>]* id=\"" + id + "\"[^>]*>");
            // An input found without a value attribute gives an empty string, not null.
            return m.Success ? WebUtility.HtmlDecode(Attribute(m.Value, "value") ?? "") : null;
        }

        public Browser ChooseCustomer(String code)
        {
            // Selects the customer and posts the dropdown as the event target, as its own postback
            // would.
            return Post("ddlCustomer", "ddlCustomer", code);
        }

        /// <summary>Adds a product as the page's script does: its record from GetProductData, then btnAdd.</summary>
        public Browser Add(String productName, String quantity)
        {
            // Calls the page method directly as JSON; the returned record is read from the reply's
            // d property.
            String record = (String)Site.Json("POST", "OrderPage.aspx/GetProductData", new JObject { ["product"] = productName }.ToString())["d"];
            // The product name, the fetched record and the quantity are posted with btnAdd as the
            // clicked button.
            return Post("btnAdd", "Product", productName, "txtProductCode", record, "txtQuantity", quantity);
        }

        public String[] Products()
        {
            // Returns product names in page order, from labels whose id starts with
            // lblProductName_ and a number.
            return Regex.Matches(Html, "lblProductName_\\d+\"[^>]*>([^<]*)<").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>The message of an alert whose statement ends, so that the script after it still parses.</summary>
        public String Alert()
        {
            // The message cannot contain a single quote. The statement may be alert('...'); or
            // alert('...').value = ''; and nothing else.
            Match m = Regex.Match(Html, "alert\\('([^']*)'\\)(\\.value = '')?;");
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
