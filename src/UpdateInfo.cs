/*
 * Holds the version read from update metadata, compares it with the running version and builds the
 * matching installer download address.
 */
using System;using System.Collections.Generic; using System.IO; using System.Net; using System.Net.Http; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Web.Script.Serialization;
namespace QuariRia {
 sealed class UpdateInfo { internal Version Version; internal bool IsNewer(Version current){ return Version.CompareTo(current)>0; }
  internal string DownloadUrl { get { return "https://downloads.example/downloads/QuariRia-Setup-" + Version.ToString(4) + ".exe"; } }
  internal static UpdateInfo Parse(string json) { if(string.IsNullOrWhiteSpace(json)||json.Length>8192)throw new FormatException("Update metadata size"); JavaScriptSerializer serializer=new JavaScriptSerializer();Dictionary<string,object> document=serializer.Deserialize<Dictionary<string,object>>(json);object value;Version parsed;if(document==null||!document.TryGetValue("version",out value)||!(value is string)||!Version.TryParse((string)value,out parsed)||parsed.Revision<0||parsed.ToString(4)!=(string)value)throw new FormatException("Update version");return new UpdateInfo(){Version=parsed}; }
 }
}
