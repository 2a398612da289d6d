using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace Solrovik {
 public sealed class Entry { public string Path, Sha256; public long Size; }
 public sealed class Manifest { public int Schema; public string Version, Notes; public Entry Launcher; public List<Entry> Files; }
 public sealed class Envelope { public string Payload, Signature; }
 public sealed class Config { public string FeedUrl, GameDirectory; }
 public sealed class Change { public Entry File; public bool Existed; }
 public sealed class Journal { public string Status; public List<Change> Changes = new List<Change>(); }
 /// <summary>
 /// Receipt marks an entry rebuilt from the installation receipt, where Ticks is the install time
 /// and acts as an upper bound rather than an exact write time.
 /// </summary>
 public sealed class IndexEntry { public long Size, Ticks; public string Sha256; public bool Receipt; }
 public sealed class CheckStats { public int HashedFiles, CachedFiles; }
 /// <summary>
 /// Keeps a per-file cache of size, write time and manifest hash, keyed case-insensitively by
 /// relative path, so unchanged files can skip rehashing.
 /// </summary>
 public static class VerifiedFiles {
 sealed class InstallationReceipt { public string Archive { get; set; } public string InstalledAt { get; set; } }
 static string IndexPath(string root) { return Core.SafePath(root, ".solrovik/index.json"); }
 /// <summary>
 /// Prefers the saved index.json; if it is missing or unreadable, rebuilds entries from completed
 /// transaction journals that the installation receipt covers.
 /// </summary>
 public static Dictionary<string, IndexEntry> Load(string root) {
  try{string p=IndexPath(root);if(System.IO.File.Exists(p)){var r=Core.Json().Deserialize<Dictionary<string,IndexEntry>>(System.IO.File.ReadAllText(p));if(r!=null)return new Dictionary<string,IndexEntry>(r,StringComparer.OrdinalIgnoreCase);}}catch{}
  var index=new Dictionary<string,IndexEntry>(StringComparer.OrdinalIgnoreCase);
  // The receipt counts only with a 64-character Archive and a parseable InstalledAt; otherwise an
  // empty index is returned.
  try{var receipt=Core.Json().Deserialize<InstallationReceipt>(System.IO.File.ReadAllText(Core.SafePath(root,".solrovik/installation.json")));DateTimeOffset at;
   if(receipt!=null&&receipt.Archive!=null&&receipt.Archive.Length==64&&DateTimeOffset.TryParse(receipt.InstalledAt,out at)){
    var transactions=Core.Transactions(root);
    // Walks transaction folders newest first, so when journals touch the same path the newest
    // qualifying journal wins, because later ones are skipped.
    if(System.IO.Directory.Exists(transactions))foreach(var directory in new System.IO.DirectoryInfo(transactions).EnumerateDirectories().OrderByDescending(d=>d.LastWriteTimeUtc)){
     var path=Core.SafePath(root,".solrovik/transactions/"+directory.Name+"/journal.json");
     // Journals written after the receipt's install time are ignored.
     if(!System.IO.File.Exists(path)||System.IO.File.GetLastWriteTimeUtc(path)>at.UtcDateTime)continue;
     var receiptJournal=Core.Json().Deserialize<Journal>(System.IO.File.ReadAllText(path));
     if(receiptJournal==null||receiptJournal.Status!="complete")continue;
     // A failed validation throws to the outer catch, ending the rebuild and returning whatever
     // entries were gathered so far.
     foreach(var change in receiptJournal.Changes){Core.ValidateEntry(change.File);Core.ValidateRelativePath(change.File.Path);
      if(index.ContainsKey(change.File.Path))continue;
      index[change.File.Path]=new IndexEntry{Size=change.File.Size,Sha256=change.File.Sha256,Ticks=at.UtcDateTime.Ticks,Receipt=true};
     }}}}catch{}
  return index;
 }
 /// <summary>
 /// Creates the .solrovik folder first so the atomic write has a directory to land in.
 /// </summary>
 public static void Save(string root,Dictionary<string,IndexEntry> index) { System.IO.Directory.CreateDirectory(Core.SafePath(root,".solrovik")); Core.AtomicText(IndexPath(root),Core.Json().Serialize(index)); }
 /// <summary>
 /// Records the file's current size and write time with the manifest hash without rehashing, so
 /// callers must already know the content matches; a missing or wrong-sized file throws.
 /// </summary>
 public static IndexEntry Stamp(string path,Entry e) { var info=new System.IO.FileInfo(path);info.Refresh();if(!info.Exists||info.Length!=e.Size)throw new System.IO.IOException("Arquivo instalado incompleto: "+e.Path);return new IndexEntry{Size=info.Length,Ticks=info.LastWriteTimeUtc.Ticks,Sha256=e.Sha256}; }
 public static void Remember(string root,Entry e,Dictionary<string,IndexEntry> index) { index[e.Path]=Stamp(Core.SafePath(root,e.Path),e); }
 /// <summary>
 /// A size mismatch drops the cache entry; a cached match is restamped; anything else is fully
 /// hashed, and a hash mismatch also drops the entry.
 /// </summary>
 public static bool QuickMatches(string root,Entry e,Dictionary<string,IndexEntry> index) {
  var path=Core.SafePath(root,e.Path);var info=new System.IO.FileInfo(path);
  if(!info.Exists||info.Length!=e.Size){index.Remove(e.Path);return false;}
  IndexEntry known;
  if(index.TryGetValue(e.Path,out known)&&Unchanged(known,info,e)){index[e.Path]=Stamp(path,e);return true;}
  if(!Core.Matches(path,e)){index.Remove(e.Path);return false;}
  index[e.Path]=Stamp(path,e);return true;
 }
 /// <summary>
 /// Normal entries need the exact write time. Receipt entries accept any file whose write and
 /// creation times are both at or before the install time, so a file written at T−5 passes while
 /// one rewritten after T is rehashed.
 /// </summary>
 static bool Unchanged(IndexEntry known,System.IO.FileInfo info,Entry e) {
  if(known==null||known.Size!=info.Length||known.Sha256!=e.Sha256)return false;
  if(!known.Receipt)return known.Ticks==info.LastWriteTimeUtc.Ticks;
  return info.LastWriteTimeUtc.Ticks<=known.Ticks && info.CreationTimeUtc.Ticks<=known.Ticks;
 }
 /// <summary>
 /// Returns the entries that differ on disk and updates the index to match; full forces hashing
 /// even when the cache agrees.
 /// </summary>
 public static List<Entry> FindChanges(string root,List<Entry> files,Dictionary<string,IndexEntry> index,bool full,System.Threading.CancellationToken token,Action<int,int> progress,CheckStats stats) {
  var snapshot=new Dictionary<string,System.IO.FileInfo>(StringComparer.OrdinalIgnoreCase);
  // Lists each manifest folder once so per-file lookups hit this snapshot instead of touching the
  // disk.
  foreach(var dir in files.GroupBy(e=>{var i=e.Path.LastIndexOf('/');return i>=0?e.Path.Substring(0,i):"";},StringComparer.OrdinalIgnoreCase)){token.ThrowIfCancellationRequested();
   // The probe name is appended only so SafePath checks the folder path and GetDirectoryName can
   // return the folder itself.
   var folder=System.IO.Path.GetDirectoryName(Core.SafePath(root,(dir.Key.Length==0?"":dir.Key+"/")+"__solrovik_index_probe"));
   if(System.IO.Directory.Exists(folder))foreach(var information in new System.IO.DirectoryInfo(folder).EnumerateFiles())snapshot[(dir.Key.Length==0?"":dir.Key+"/")+information.Name]=information;
  }
  var changed=new bool[files.Count];var verified=new IndexEntry[files.Count];int done=0;var sync=new object();
  // Each worker writes only its own slot in changed and verified, so the result arrays need no
  // lock.
  var options=new System.Threading.Tasks.ParallelOptions{MaxDegreeOfParallelism=4,CancellationToken=token};System.Threading.Tasks.Parallel.For(0,files.Count,options,i=>{
   var e=files[i];System.IO.FileInfo info;
   if(!snapshot.TryGetValue(e.Path,out info) || info.Length!=e.Size){changed[i]=true;}
   else{if((info.Attributes&System.IO.FileAttributes.ReparsePoint)!=0)throw new System.IO.IOException("Links de arquivo não são permitidos: "+e.Path);
   IndexEntry known;
   if(!full&&index.TryGetValue(e.Path,out known)&&Unchanged(known,info,e)){verified[i]=new IndexEntry{Size=info.Length,Ticks=info.LastWriteTimeUtc.Ticks,Sha256=e.Sha256};System.Threading.Interlocked.Increment(ref stats.CachedFiles);}
   else{System.Threading.Interlocked.Increment(ref stats.HashedFiles);var path=Core.SafePath(root,e.Path);if(Core.Matches(path,e))verified[i]=Stamp(path,e);else changed[i]=true;}}
   // The counter and progress callback are guarded so reported counts rise one at a time.
   bool locked=false;try{System.Threading.Monitor.Enter(sync,ref locked);done++;if(progress!=null)progress(done,files.Count);}finally{if(locked)System.Threading.Monitor.Exit(sync);}
  });
  var result=new List<Entry>();
  // The index is updated here on one thread because Dictionary is not safe for concurrent writes.
  for(int i=0;i<files.Count;i++)if(changed[i]){result.Add(files[i]);index.Remove(files[i].Path);}else index[files[i].Path]=verified[i];
  return result;
 }
 }
 public static class Program {
 [STAThread]
 public static int Main(string[] args) {
  System.Windows.Forms.Application.EnableVisualStyles();
  System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
  // With two arguments, the second is passed to the form whether or not the first is --preview.
  if(args.Length==2&&args[0]=="--render-previews")return RenderPreviews(args[1]);
  using(var form=new UpdaterForm(args.Length==2&&args[0]=="--preview",args.Length==2?args[1]:null))System.Windows.Forms.Application.Run(form);
  return 0;
 }
 static int RenderPreviews(string directory) {
  string output=System.IO.Path.GetFullPath(directory);
  // Refuses any existing file or directory so earlier images are never overwritten.
  if(System.IO.Directory.Exists(output)||System.IO.File.Exists(output)){Console.Error.WriteLine("Preview output must be a new directory.");return 1;}
  System.IO.Directory.CreateDirectory(output);
  foreach(var state in new[]{"ready","idle","download","settings"}){
   // The settings image starts from the ready state and then opens the settings view.
   using(var form=new UpdaterForm(true,state=="settings"?"ready":state)){
    form.PrepareOffscreen(true);form.Show();System.Windows.Forms.Application.DoEvents();
    form.SetAnimationPhase(1.2f);
    if(state=="settings")form.ShowSettingsImmediate();
    System.Windows.Forms.Application.DoEvents();
    using(var image=new System.Drawing.Bitmap(form.ClientSize.Width,form.ClientSize.Height)){Draw(form,image,new System.Drawing.Rectangle(System.Drawing.Point.Empty,form.ClientSize));image.Save(System.IO.Path.Combine(output,state+".png"),System.Drawing.Imaging.ImageFormat.Png);}
    form.Close();
   }}
  return 0;
 }
 /// <summary>
 /// DrawToBitmap is called for each visible child, and children go from the last index to index 0,
 /// so controls at the front of the z-order are painted last and stay on top.
 /// </summary>
 static void Draw(System.Windows.Forms.Control control,System.Drawing.Bitmap image,System.Drawing.Rectangle bounds) {
  control.DrawToBitmap(image,bounds);
  for(int i=control.Controls.Count-1;i>=0;i--){var child=control.Controls[i];if(child.Visible)Draw(child,image,new System.Drawing.Rectangle(bounds.X+child.Left,bounds.Y+child.Top,child.Width,child.Height));}
 }
 }
}
