/*
 * Turns strings and objects into text that can travel in URLs. Objects are serialized to
 * ServiceStack JSV and then encoded in one of three ways: URL-safe base64 without padding,
 * standard base64 that is percent-escaped, or Deflate-compressed through StringExt.Zip and then
 * base64-encoded and escaped. Each From method undoes its To counterpart in reverse order, so data
 * must be decoded with the matching pair.
 */
using ServiceStack;
using ServiceStack.Text;
using System;
using System.Text;

namespace RalraVel {
    public static class StringExt_ServiceStack {
        public static string ToBase64ForUrl(this string toEncode) {
            byte[] toEncodeAsBytes = Encoding.UTF8.GetBytes(toEncode);
            // Padding is trimmed, and + and / become - and _, so the result needs no escaping in a
            // URL; "ab" gives YWI= and then YWI.
            var base64 = new StringBuilder(Convert.ToBase64String(toEncodeAsBytes).TrimEnd('='));
            base64.Replace('+', '-');
            base64.Replace('/', '_');
            return base64.ToString();
        }

        /// <summary>
        /// Dekóduje z base64 pro url
        /// </summary>
        /// <param name="encodedData"></param>
        /// <returns></returns>
        public static string FromBase64ForUrl(this string encodedData) {
            // Restores the trimmed padding: a length of 3 gives mod4 1, so one '=' is appended,
            // and lengths divisible by 4 get none; a length of 1 mod 4 gets three '=' and still
            // fails to decode.
            var mod4 = encodedData.Length % 4 == 0 ? 0 : 4 - (encodedData.Length % 4);
            var base64 = new StringBuilder(encodedData, encodedData.Length + mod4);
            base64.Append(string.Empty.PadRight(mod4, '='));
            base64.Replace('-', '+');
            base64.Replace('_', '/');
            var toDecodeAsBytes = Convert.FromBase64String(base64.ToString());
            var ret = System.Text.Encoding.UTF8.GetString(toDecodeAsBytes);
            return ret;
        }

        public static string ToJsvEncForUrl(this object obj) {
            // Uses the URL-safe encoding, unlike ToJsvEnc, which escapes standard base64.
            string jsv = obj.ToJsv();
            var ret = jsv.ToBase64ForUrl();
            return ret;
        }

        public static T FromJsvEncForUrl<T>(this string encodedData) {
            var jsv = encodedData.FromBase64ForUrl();
            T ret = jsv.FromJsv<T>();
            return ret;
        }

        /// <summary>
        /// kóduje do base64
        /// </summary>
        /// <param name="toEncode"></param>
        /// <returns></returns>
        private static string ToBase64(this string toEncode) {
            byte[] toEncodeAsBytes = Encoding.UTF8.GetBytes(toEncode);
            string returnValue = Convert.ToBase64String(toEncodeAsBytes);
            // Standard base64 may contain +, / and =, so the whole string is percent-escaped here
            // instead of having those characters swapped.
            returnValue = System.Uri.EscapeDataString(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Dekóduje z base64
        /// </summary>
        /// <param name="encodedData"></param>
        /// <returns></returns>
        private static string FromBase64(this string encodedData) {
            encodedData = System.Uri.UnescapeDataString(encodedData);
            byte[] encodedDataAsBytes = Convert.FromBase64String(encodedData);
            string returnValue = Encoding.UTF8.GetString(encodedDataAsBytes);
            return returnValue;
        }


        public static string ToJsvEnc(this object obj) {
            string jsv = obj.ToJsv();
            var ret = jsv.ToBase64();
            return ret;
        }

        public static T FromJsvEnc<T>(this string encodedData) {
            var jsv = encodedData.FromBase64();
            T ret = jsv.FromJsv<T>();
            return ret;
        }

        /// <summary>
        /// zazipuje do web urls stringu
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string ToJsvEncZip(this object obj) {
            string jsv = obj.ToJsv();
            var zip = jsv.Zip();
            // The compressed bytes are not text, so they go straight to base64 instead of through
            // ToBase64.
            var returnValue = Convert.ToBase64String(zip);
            returnValue = Uri.EscapeDataString(returnValue);
            return returnValue;
        }
        /// <summary>
        /// rozzipuje z web urls
        /// </summary>
        public static T FromJsvEncZip<T>(this string encodedData) {
            // Runs the steps of ToJsvEncZip in reverse: unescape, base64-decode, inflate, then
            // deserialize.
            encodedData = System.Uri.UnescapeDataString(encodedData);
            byte[] encodedDataAsBytes = Convert.FromBase64String(encodedData);
            var jsv = encodedDataAsBytes.UnZip();
            T returnValue = jsv.FromJsv<T>();
            return returnValue;
        }
    }
}
