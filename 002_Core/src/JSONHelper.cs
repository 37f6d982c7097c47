/*
 * Static wrappers around Json.NET parsing with two error policies: ParseITunesJSON logs a failure
 * and returns an empty result, while ParseAndCastJson logs and rethrows. JSONToDictionary and
 * ParseJson let parsing exceptions reach the caller unlogged.
 */
using APICommon.Common;
using log4net;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection;
using System.Web;

namespace Core
{
    public static class JSONHelper
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only top-level properties are copied; a nested object or array is stored as its JSON
        /// text from ToString.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> JSONToDictionary(string jsonString)
        {
            var result = new System.Collections.Generic.Dictionary<string, string>();

            //This line is what converts JSON into a JContainer
            Newtonsoft.Json.Linq.JObject rss = Newtonsoft.Json.Linq.JObject.Parse(jsonString);

            //foreach is used to iterate through a JContainer  
            foreach (var o in rss)
            {
                //adds each key-value pair (of type <JProperty>) into  
                //the Dictionary
                result.Add(o.Key, o.Value.ToString());
            }
            return result;
        }

        /// <summary>
        /// Throws when the text is not valid JSON or its top level is not an object.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject ParseJson(string jsonString)
        {
            return Newtonsoft.Json.Linq.JObject.Parse(jsonString);
        }

        public static AppleiTunesFetchResult ParseITunesJSON(string jsonString)
        {
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<AppleiTunesFetchResult>(jsonString);
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Exception raised while trying to parse JSON iTunes data"));
            }

            // The failure is only visible in the log; callers get a default-constructed result.
            return new AppleiTunesFetchResult();
        }

        public static T ParseAndCastJson<T>(string jsonString)
        {
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(jsonString);
            }
            catch (Exception e)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(e, "Exception raised while trying to parse and cast JSON data"));
                // A bare throw keeps the original stack trace for the caller.
                throw;  // Rethrow the exception
            }
        }
    }
}
