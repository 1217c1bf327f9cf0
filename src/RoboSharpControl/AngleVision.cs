/*
 * Turns a saved camera frame into a J6 angle. Ask posts the frame, inlined as a base64 JPEG data
 * URL, with a fixed question to a chat-completions endpoint and takes the first number in the
 * reply. SaveJpeg writes the frame that Ask later reads back from disk, so a caller saves before
 * asking. Ask reads its key and base URL from the environment on every call. It reports each
 * failure it catches through AngleRead.Error instead of throwing, and sets HasAngle only once a
 * number has been parsed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace RoboSharpControl
{
    /// Reads the J6 pointer angle from a camera picture with xAI's Grok vision model.
    internal static class AngleVision
    {
        // XAI_BASE_URL points the requests at another server, e.g. a stand-in on this machine.
        public const string DefaultBaseUrl = "https://api.x.ai/v1";
        /// <summary>
        /// Sent as the model field of each request body.
        /// </summary>
        public const string Model = "grok-2-vision-latest";
        /// <summary>
        /// The question fixes zero, direction and sign so that the reply can be one plain number.
        /// The parser below takes the first number it finds anyway.
        /// </summary>
        private const string Question =
            "The picture shows the pointer of joint J6 over a ruler. Ruler zero, tip right, positive counterclockwise. " +
            "Reply with the angle of the pointer tip in degrees, one number only.";

        /// <summary>
        /// The format is always JPEG whatever the path's extension, which matches the image/jpeg
        /// type Ask puts on the data URL.
        /// </summary>
        public static void SaveJpeg(Bitmap picture, string path)
        {
            picture.Save(path, ImageFormat.Jpeg);
        }

        public static AngleRead Ask(string path)
        {
            AngleRead read = new AngleRead();
            // Read on each call, so setting or clearing the variable between calls takes effect at
            // once. An empty value counts as missing.
            string key = Environment.GetEnvironmentVariable("XAI_API_KEY");
            if (string.IsNullOrEmpty(key))
            {
                read.Error = "no XAI_API_KEY";
                return read;
            }
            string baseUrl = Environment.GetEnvironmentVariable("XAI_BASE_URL");
            if (string.IsNullOrEmpty(baseUrl))
                baseUrl = DefaultBaseUrl;
            // The file is read here, outside the try below, so a missing or unreadable file throws
            // to the caller instead of landing in Error.
            JObject image = new JObject(new JProperty("type", "image_url"),
                new JProperty("image_url", new JObject(new JProperty("url", "data:image/jpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(path))))));
            JObject text = new JObject(new JProperty("type", "text"), new JProperty("text", Question));
            JObject body = new JObject(new JProperty("model", Model), new JProperty("temperature", 0),
                new JProperty("messages", new JArray(new JObject(new JProperty("role", "user"), new JProperty("content", new JArray(image, text))))));
            string reply;
            try
            {
                // TrimEnd lets the base end with or without a slash; both give a single '/' before
                // chat/completions.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + "/chat/completions");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Headers["Authorization"] = "Bearer " + key;
                // 60000 ms, so a stalled request fails after about a minute and comes back as a
                // WebException.
                request.Timeout = 60000;
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
                // The answer is choices[0].message.content. A body without that path throws inside
                // the try and is caught by the general handler below.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    reply = (string)JObject.Parse(reader.ReadToEnd())["choices"][0]["message"]["content"];
            }
            catch (WebException ex)
            {
                HttpWebResponse failed = ex.Response as HttpWebResponse;
                // An HTTP error status gives text such as "HTTP 401 Unauthorized". With no
                // response at all, as on a timeout or refused connection, the exception message is
                // used. Any response is closed so its connection is released.
                read.Error = failed != null ? "HTTP " + ((int)failed.StatusCode).ToString(CultureInfo.InvariantCulture) + " " + failed.StatusDescription : ex.Message;
                if (ex.Response != null)
                    ex.Response.Close();
                return read;
            }
            catch (Exception ex)
            {
                read.Error = ex.Message;
                return read;
            }
            // The first signed decimal in the reply wins: "About -12.5 degrees" gives -12.5 and
            // "40°" gives 40. A null reply is treated as empty.
            Match m = Regex.Match(reply ?? "", @"[-+]?\d+(\.\d+)?");
            // TryParse writes straight into Degrees. On failure the raw reply is kept in the error
            // for inspection.
            if (!m.Success || !double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out read.Degrees))
            {
                read.Error = "no angle in reply: " + reply;
                return read;
            }
            read.HasAngle = true;
            return read;
        }
    }
}
