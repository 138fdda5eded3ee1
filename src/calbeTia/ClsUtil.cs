using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Google.Cloud.Firestore;

namespace calbeTia
{
    internal class ClsUtil
    {
        internal static string FSGetString(DocumentSnapshot doc, string field, string defval = "")
        {
            if (!doc.ContainsField(field)) return defval;
            return doc.GetValue<string>(field);
        }

        internal static bool FSGetBoolean(DocumentSnapshot doc, string field, bool defval = false)
        {
            if (!doc.ContainsField(field)) return defval;
            return doc.GetValue<bool>(field);
        }

        internal static void FSSetStringValue(Dictionary<string, object> obj, string field, string value, bool incEmpty)
        {
            if (string.IsNullOrEmpty(value) && !incEmpty) return;
            obj[field] = value;
        }

        public static void LoadDocumentObject(object obj, Dictionary<string, object> umap)
        {
            Type type = obj.GetType();
            PropertyInfo[] properties = type.GetProperties();
            foreach (var pi in properties)
            {
                if (umap.ContainsKey(pi.Name) && pi.CanWrite) {
                    try
                    {
                        SetPropertyValue(obj, pi, umap[pi.Name]);
                    }
                    catch (Exception ex)
                    {
                        Global.AddInfo($"Failed set property {umap[pi.Name]} to {pi.Name}. Exception: {ex.Message}");
                    }
                }
            }
        }

        public static void SetPropertyValue(object obj, PropertyInfo pi, object value)
        {
            Type oType = pi.PropertyType;
            if (oType.IsEnum)
            {
                try {
                    value = Enum.Parse(oType, value as string);
                }
                catch {
                    value = Enum.ToObject(oType, 0);
                }
            }
            else
            {
                value = Convert.ChangeType(value, oType);
            }
            pi.SetValue(obj, value);
        }

        internal static DateTime TimestampToDateTime(long timestamp)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).DateTime;
        }

        public static decimal PctOrPt(decimal price, string ratio_or_point)
        {
            if (ratio_or_point.Last() == '%')
            {
                decimal p = decimal.Parse(ratio_or_point.Substring(0, ratio_or_point.Length - 1), CultureInfo.InvariantCulture);
                return price * p / 100;
            }
            else
            {
                return decimal.Parse(ratio_or_point, CultureInfo.InvariantCulture);
            }
        }

        public static decimal PctOrPtR(decimal price, string ratio_or_point)
        {
            decimal minPt = 1;
            decimal p = PctOrPt(price, ratio_or_point);
            return Math.Round(p / minPt) * minPt;
        }

        public static decimal Round(decimal d, decimal minPoint)
        {
            return Math.Round(d / minPoint) * minPoint;
        }

        public static decimal Ceiling(decimal d, decimal minPoint)
        {
            return Math.Ceiling(d / minPoint) * minPoint;
        }

        public static decimal Floor(decimal d, decimal minPoint)
        {
            return Math.Floor(d / minPoint) * minPoint;
        }

        public static async Task TeleString(string info)
        {
            try
            {
                string url = Environment.GetEnvironmentVariable("CYPERBOT_URL") ?? "https://script.google.com/macros/s/YOUR_SCRIPT_ID";
                url += "/exec?say=";
                url += "[worker-" + Global.auth.workerId + "] " + info;
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = await client.GetAsync(url);

                    Global.AddInfo($"Send CyperBot: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                Global.AddInfo("TeleString failed. Exception: " + ex.Message);
            }
        }
    }
}
