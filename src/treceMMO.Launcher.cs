/*
 * Installs game releases described by a JSON manifest into versioned directories under a root
 * folder, checking every file by size and SHA-256. Install fetches latest.json, validates it with
 * Parse, and returns the current directory unchanged if it already matches. Otherwise it fills a
 * new staging folder, copying unchanged files from the current version and downloading the rest.
 * It then saves the manifest as installed.json, moves the folder under versions and points
 * current.txt at it. VerifiedCurrent rereads that pointer and manifest to confirm the installed
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public sealed class ReleaseFile { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
public sealed class Release { public int schema { get; set; } public string version { get; set; } public ReleaseFile[] files { get; set; } }
public static class Updates {
  public static readonly string Feed = Environment.GetEnvironmentVariable("TRECEMMO_FEED") ?? "https://downloads.gamefeed.example/alpha/";
  public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 262144 };
  /// <summary>
  /// Produces 64 lowercase hex characters, the same form Parse requires of sha256 (compared
  /// case-insensitively in Matches).
  /// </summary>
  public static string Hash(string path) { using (var f = File.OpenRead(path)) using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
  public static string SafePath(string root, string relative) {
    // A leading or doubled slash yields an empty segment and is rejected, as is any segment ending
    // in a dot: "data/x." fails, while "data/a..b" passes.
    if (string.IsNullOrEmpty(relative) || relative.Length > 180 || !Regex.IsMatch(relative, @"^[a-zA-Z0-9_./-]+$") || relative.Split('/').Any(p => p == "" || p == "." || p == ".." || p.EndsWith("."))) throw new InvalidDataException("Ruta de actualización no válida.");
    var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
    // The trailing separator keeps a sibling such as "root2" from passing as inside "root".
    if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("La ruta sale de la instalación.");
    return full;
  }
  /// <summary>
  /// The temp path only serves as a root so SafePath's rules apply; installed.json is reserved
  /// because Install writes it. Files are capped at 4 GiB each and 8 GiB in total, and the exe and
  /// pck must be present.
  /// </summary>
  public static Release Parse(string text) { var r = Json.Deserialize<Release>(text); if (r == null || r.schema != 1 || r.version == null || !Regex.IsMatch(r.version, @"^[0-9A-Za-z][0-9A-Za-z._-]{0,63}$") || r.files == null || r.files.Length < 2 || r.files.Length > 100) throw new InvalidDataException("Manifiesto de actualización no válido."); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0; foreach (var f in r.files){ if (f==null) throw new InvalidDataException("Archivo no válido."); SafePath(Path.GetTempPath(),f.path); if(!seen.Add(f.path)||f.path.Equals("installed.json",StringComparison.OrdinalIgnoreCase)||f.sha256==null||!Regex.IsMatch(f.sha256,"^[a-fA-F0-9]{64}$")||f.size<=0||f.size>4294967296L) throw new InvalidDataException("Archivo de actualización no válido."); total+=f.size; } if(total>8589934592L||!seen.Contains("treceMMO.exe")||!seen.Contains("treceMMO.pck")) throw new InvalidDataException("La actualización no contiene el juego completo."); return r; }
  public static bool Matches(string path, ReleaseFile file) { return File.Exists(path) && new FileInfo(path).Length == file.size && string.Equals(Hash(path), file.sha256, StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Returns the version directory, not the id; the id pattern allows no dots or slashes, and the
  /// GUIDs Install writes match it.
  /// </summary>
  public static string Current(string root) { var p = Path.Combine(root, "current.txt"); if (!File.Exists(p)) return null; var v = File.ReadAllText(p).Trim(); if (!Regex.IsMatch(v, @"^[a-zA-Z0-9_-]+$")) return null; return SafePath(Path.Combine(root, "versions"), v); }
  /// <summary>
  /// A null directory gives false, but a bad path still throws from SafePath.
  /// </summary>
  public static bool Verify(string directory, Release release) { return directory != null && release.files.All(f => Matches(SafePath(directory, f.path), f)); }
  /// <summary>
  /// A malformed installed.json throws from Parse instead of returning null.
  /// </summary>
  public static string VerifiedCurrent(string root) { var d=Current(root); if(d==null||!File.Exists(Path.Combine(d,"installed.json"))) return null; var r=Parse(File.ReadAllText(Path.Combine(d,"installed.json"))); return Verify(d,r)?d:null; }
  /// <summary>
  /// The 30-second limit applies only to the manifest request. The body is read in chunks so more
  /// than MaxJsonLength bytes is refused before deserializing, and a BOM is trimmed. A fresh GUID
  /// gives an empty staging folder, so CreateNew below cannot hit a leftover file.
  /// </summary>
  public static async System.Threading.Tasks.Task<string> Install(string root, HttpClient http, Action<string,double> report, System.Threading.CancellationToken cancellation){ report("Buscando actualizaciones…",0); string text; using (var cts=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation)){ cts.CancelAfter(TimeSpan.FromSeconds(30)); using (var response=await http.GetAsync(Feed+"latest.json", HttpCompletionOption.ResponseHeadersRead, cts.Token)){ response.EnsureSuccessStatusCode(); using (var stream=await response.Content.ReadAsStreamAsync()) using (var ms=new MemoryStream()) { var b=new byte[8192]; int r; while((r=await stream.ReadAsync(b,0,b.Length,cts.Token))>0){ if(ms.Length+r>Json.MaxJsonLength) throw new InvalidDataException("Manifiesto demasiado grande."); ms.Write(b,0,r);} text=System.Text.Encoding.UTF8.GetString(ms.ToArray()).TrimStart('\uFEFF'); } } } var release=Parse(text); var current=Current(root); report("Comprobando versión "+release.version+"…",0); if(current!=null&&Verify(current,release)) return current; var id=Guid.NewGuid().ToString("N"); var staging=Path.Combine(root,"staging",id); var destination=Path.Combine(root,"versions",id); Directory.CreateDirectory(staging); int done=0;
    // Parse rejects duplicate paths case-insensitively, so each target is created once. Progress
    // is reported at most every 200 ms, with done+1 as the 1-based file number. The final Matches
    // also catches short downloads, which the overrun check cannot.
    foreach(var file in release.files){ cancellation.ThrowIfCancellationRequested(); var target=SafePath(staging,file.path); Directory.CreateDirectory(Path.GetDirectoryName(target)); var previous=current==null?null:SafePath(current,file.path); if(previous!=null&&Matches(previous,file)){ File.Copy(previous,target); } else { var url=Feed+"releases/"+release.version+"/"+file.path; using(var response=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,cancellation)){ response.EnsureSuccessStatusCode(); if(response.Content.Headers.ContentLength!=null&&response.Content.Headers.ContentLength!=file.size) throw new InvalidDataException("Tamaño incorrecto: "+file.path); using(var remote=await response.Content.ReadAsStreamAsync()) using(var local=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){ var b=new byte[65536]; long total=0; int read; var shown=DateTime.MinValue; while((read=await remote.ReadAsync(b,0,b.Length,cancellation))>0){ total+=read; if(total>file.size) throw new InvalidDataException("Descarga mayor de lo esperado."); await local.WriteAsync(b,0,read,cancellation); if((DateTime.UtcNow-shown).TotalMilliseconds>200){ double pct=total*100.0/file.size; report(string.Format("Descargando {0} ({1}/{2}) · {3:0}%",file.path,done+1,release.files.Length,pct),pct); shown=DateTime.UtcNow; } } } } } if(!Matches(target,file)) throw new InvalidDataException("Descarga incompleta o dañada: "+file.path); done++; }
    // installed.json is written only after every file verified, so VerifiedCurrent sees it only in
    // complete folders. The new id goes to a temporary file that then replaces or becomes
    // current.txt, rather than current.txt being rewritten in place.
    cancellation.ThrowIfCancellationRequested(); File.WriteAllText(Path.Combine(staging,"installed.json"),text,new System.Text.UTF8Encoding(false)); Directory.CreateDirectory(Path.GetDirectoryName(destination)); Directory.Move(staging,destination); var pointer=Path.Combine(root,"current.txt"); var temp=Path.Combine(root,"next-"+id+".txt"); File.WriteAllText(temp,id); if(File.Exists(pointer)) File.Replace(temp,pointer,null); else File.Move(temp,pointer); return destination; }
}
