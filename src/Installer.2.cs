/*
 * Installs the game by fetching the install manifest and checking it against a fixed hash,
 * downloading one zip archive into a resumable cache, and verifying the archive's hash. It then
 * extracts each entry into a staging folder beside the target, checks each file against the
 * manifest, and moves the staging folder onto the target. Path helpers check every filesystem path
 * for traversal, reserved names and reparse points. After install, other methods check the
 * manifest and the two executables, rewrite the update URL in an INI file while keeping its
 * encoding, and run the bundled runtime installer. A lock file in the cache folder makes a second
 * concurrent Install fail to open it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

static class Installer {
    /// <summary>
    /// Every validation failure becomes an IOException that carries the user-facing message, so
    /// callers catch one exception type.
    /// </summary>
    internal static void Require(bool condition,string message){ if(!condition) throw new IOException(message); }
    /// <summary>
    /// Streams data through SHA-256 in 1 MiB chunks and checks cancellation after each read; the
    /// empty final block completes the hash, which is returned as 64 lowercase hex characters.
    /// </summary>
    internal static string Hash(Stream stream,CancellationToken token){ using var sha=SHA256.Create(); var buffer=new byte[1048576]; int read; while((read=stream.Read(buffer,0,buffer.Length))!=0){ token.ThrowIfCancellationRequested(); sha.TransformBlock(buffer,0,read,null,0);} sha.TransformFinalBlock(new byte[0],0,0); return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant(); }
    internal static string HashFile(string file,CancellationToken token){ using var stream=File.OpenRead(file); return Hash(stream,token); }
    internal static string HashBytes(byte[] bytes){ using var stream=new MemoryStream(bytes); return Hash(stream,CancellationToken.None); }
    /// <summary>
    /// Resolves a manifest-style, forward-slash path under root. Each segment is rejected if it is
    /// empty, a dot segment, ends with a dot or space, has invalid filename characters or a colon,
    /// or is a device name such as CON or com1.txt. Root gets exactly one trailing separator, so
    /// "C:\Game" cannot prefix-match "C:\Game2\x".
    /// </summary>
    internal static string SafePath(string root,string relative){ Require(!string.IsNullOrWhiteSpace(relative)&&relative.Length<230&&!relative.Contains('\\'),"安装包路径无效。"); foreach(var part in relative.Split('/')){ Require(part.Length>0&&part!="."&&part!=".."&&!part.EndsWith(".")&&!part.EndsWith(" ")&&part.IndexOfAny(Path.GetInvalidFileNameChars())<0&&!part.Contains(':'),"安装包含有不安全路径。"); Require(!Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)",RegexOptions.IgnoreCase),"安装包路径使用保留名称。"); } root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; var full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar))); Require(full.StartsWith(root,StringComparison.OrdinalIgnoreCase),"安装路径越界。"); NoReparse(full); return full; }
    /// <summary>
    /// Walks from the path up through each parent to the drive root and rejects any existing
    /// component that has the ReparsePoint attribute; components that do not exist yet are skipped.
    /// </summary>
    internal static void NoReparse(string path){ for(var current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)){ if(File.Exists(current)||Directory.Exists(current)) Require((File.GetAttributes(current)&FileAttributes.ReparsePoint)==0,"安装目录不能使用符号链接或目录联接。"); } }
    /// <summary>
    /// Trims trailing backslashes, then rejects UNC paths, bare drive roots ("C:\" trims to length
    /// 2) and paths over 70 characters; "D:\Games\" becomes "D:\Games" and passes.
    /// </summary>
    internal static string NormalizeRoot(string root){Require(!string.IsNullOrWhiteSpace(root),"请选择游戏安装位置。");root=Path.GetFullPath(root).TrimEnd('\\');Require(!root.StartsWith("\\\\")&&root.Length>3&&root.Length<=70,"请选择本机磁盘上的游戏文件夹（路径不超过 70 个字符）。");NoReparse(root);return root;}
    /// <summary>
    /// When pinned, the raw bytes must match a fixed hash before parsing, and the build, file count
    /// and total size (file bytes plus manifest length) must match fixed values. A leading BOM is
    /// stripped first. Each path is checked by SafePath against a throwaway temp root, which is not
    /// created, and must be unique ignoring case. Sizes must be 0 to 16 GiB and hashes lowercase
    /// hex.
    /// </summary>
    internal static InstallManifest ReadManifest(byte[] bytes,bool pinned){if(pinned)Require(HashBytes(bytes)=="7fb7642428c0f61490ad47b15492e534e528d6bb5a98bae550fe7afd950c9ffe","安装清单校验失败，请稍后重试。");var manifest=Release.Json.Deserialize<InstallManifest>(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));Require(manifest!=null&&manifest.schema==1&&manifest.product_id=="PRO-C-Chronicle-Windows"&&manifest.platform=="Win64"&&manifest.channel=="stable"&&manifest.files!=null&&manifest.files.Count>0&&manifest.files.Count<=12000,"游戏安装清单无效。");if(pinned)Require(manifest.build==2026112001L&&manifest.files.Count==3064&&manifest.files.Sum(f=>f.bytes)+bytes.Length==11278376988,"安装版本不匹配。");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var item in manifest.files){SafePath(Path.Combine(Path.GetTempPath(),"ChroniclePathValidation"),item.path);Require(item.bytes>=0&&item.bytes<=17179869184&&Regex.IsMatch(item.sha256??"","^[a-f0-9]{64}$")&&seen.Add(item.path),"清单文件无效或重复。");}return manifest;}
    /// <summary>
    /// Any exception, including validation failures from the helpers, yields false. The manifest is
    /// read unpinned, so any build at or above the minimum counts as installed.
    /// </summary>
    internal static bool IsInstalled(string root){
        try{
            root=NormalizeRoot(root);
            var manifest=ReadManifest(File.ReadAllBytes(SafePath(root,"install-manifest.json")),false);
            return manifest.build>=2026102302 &&
                File.Exists(SafePath(root,"PRO_C.exe"))&&
                File.Exists(SafePath(root,"PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"));
        }catch{return false;}
    }
    /// <summary>
    /// Turns off redirects and automatic decompression and asks for identity encoding, so the byte
    /// counts checked in ValidateResponse are raw file bytes. A caller can pass in its own handler.
    /// </summary>
    internal static HttpClient Client(HttpMessageHandler handler=null){var client=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None});client.Timeout=TimeSpan.FromSeconds(45);client.DefaultRequestHeaders.UserAgent.ParseAdd("ChronicleLauncher/1.0 Windows");client.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");return client;}
    /// <summary>
    /// A plain 200 is accepted only for a full request from offset 0, and its Content-Length must
    /// equal total. Otherwise a 206 is required, with an exact Content-Range. For offset 100 and
    /// total 1000 that is bytes 100-999/1000 with Content-Length 900. Any Content-Encoding is
    /// rejected.
    /// </summary>
    internal static void ValidateResponse(HttpResponseMessage response,long offset,long total,long? end=null){if(offset==0&&end==null&&response.StatusCode==HttpStatusCode.OK)Require(response.Content.Headers.ContentLength==total,"下载服务器返回的文件大小不匹配。");else{Require(response.StatusCode==HttpStatusCode.PartialContent,"下载服务器未正确响应续传请求，请稍后重试。");var range=response.Content.Headers.ContentRange;var last=end??total-1;Require(range!=null&&range.Unit=="bytes"&&range.From==offset&&range.To==last&&range.Length==total&&response.Content.Headers.ContentLength==last-offset+1,"下载续传范围不匹配。");}Require(response.Content.Headers.ContentEncoding.Count==0,"下载服务器返回了不支持的文件编码。");}
    /// <summary>
    /// The 2 MiB cap is checked twice. The declared length must be present and within the cap,
    /// because the pattern fails on null. The running total is also checked while reading, in case
    /// the body outgrows its header.
    /// </summary>
    internal static async Task<byte[]> GetManifest(HttpClient client,CancellationToken token){using var response=await client.GetAsync("https://download.chronicle-game.example/windows/releases/2026112001/windows-install-manifest.json",HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);response.EnsureSuccessStatusCode();Require(response.Content.Headers.ContentLength is <=2097152,"安装清单过大。");using var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false);using var output=new MemoryStream();var buffer=new byte[16384];int read;while((read=await ReadWithTimeout(input,buffer,token).ConfigureAwait(false))>0){Require(output.Length+read<=2097152,"安装清单过大。");output.Write(buffer,0,read);}return output.ToArray();}
    /// <summary>
    /// Races one read against a 45-second delay. If the delay wins, a user cancellation is raised
    /// as cancellation and anything else as a timeout IOException. If the read wins, cancelling the
    /// linked source stops the pending delay. The limit applies per read, so a slow but steady
    /// stream never trips it.
    /// </summary>
    internal static async Task<int> ReadWithTimeout(Stream input,byte[] buffer,CancellationToken token){using var stall=CancellationTokenSource.CreateLinkedTokenSource(token);var read=input.ReadAsync(buffer,0,buffer.Length,token);var done=await Task.WhenAny(read,Task.Delay(45000,stall.Token)).ConfigureAwait(false);if(done!=read){token.ThrowIfCancellationRequested();throw new IOException("下载连接超时，点击继续下载即可断点续传。");}stall.Cancel();return await read.ConfigureAwait(false);}
    /// <summary>
    /// Resumes from the partial file's length. Equal to total returns at once, larger fails, and
    /// nonzero sends an open-ended Range. The Length check after OpenOrCreate catches another
    /// writer changing the file after the size probe. Progress is reported at most every 0.25 s and
    /// maps onto 0–65, so half done reports 32. Speed is bytes since the last report over elapsed
    /// time, in MiB/s. Ending short of total throws but keeps the bytes for the next resume.
    /// </summary>
    internal static async Task Download(HttpClient client,string path,long total,IProgress<ProgressInfo> progress,CancellationToken token){NoReparse(path);var existing=File.Exists(path)?new FileInfo(path).Length:0L;Require(existing<=total,"缓存文件大小异常，请通过启动器重新选择安装目录。");if(existing==total)return;using var request=new HttpRequestMessage(HttpMethod.Get,"https://download.chronicle-game.example/windows/releases/2026112001/PRO-C_Chronicle_Competition_Win64_20261120.zip");if(existing!=0)request.Headers.Range=new RangeHeaderValue(existing,null);using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);response.EnsureSuccessStatusCode();ValidateResponse(response,existing,total);using var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false);using var output=new FileStream(path,FileMode.OpenOrCreate,FileAccess.Write,FileShare.Read,1048576,true);Require(output.Length==existing,"下载缓存正在被另一个启动器使用。");output.Position=existing;var buffer=new byte[1048576];var done=existing;var reported=existing;var timer=Stopwatch.StartNew();var lastTime=0.0;int read;while((read=await ReadWithTimeout(input,buffer,token).ConfigureAwait(false))>0){Require(done+read<=total,"下载内容超出声明大小。");await output.WriteAsync(buffer,0,read,token).ConfigureAwait(false);done+=read;var now=timer.Elapsed.TotalSeconds;if(now-lastTime>=0.25){var speed=(done-reported)/(now-lastTime)/1048576.0;progress.Report(new ProgressInfo($"正在下载  {done/1e9:0.00} / {total/1e9:0.00} GB   ·   {speed:0.0} MB/s",(int)(done*65/total)));reported=done;lastTime=now;}}Require(done==total,"下载中断，已保留进度。请点击继续下载。");}
    /// <summary>
    /// With a null destination this only validates: paths resolve under a temp root and data goes
    /// to Stream.Null. The embedded manifest must hash to manifestHash, and every other entry must
    /// match a manifest record.
    /// </summary>
    internal static void WalkArchive(string archive,InstallManifest manifest,string destination,IProgress<ProgressInfo> progress,CancellationToken token,string manifestHash="7fb7642428c0f61490ad47b15492e534e528d6bb5a98bae550fe7afd950c9ffe"){
        // done and total drive the 75–99 progress band; done counts whole finished files.
        var expected=manifest.files.ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long done=0,total=manifest.files.Sum(f=>f.bytes);
        using(var zip=ZipFile.OpenRead(archive)){
            Require(zip.Entries.Count<=15000,"压缩包文件数量异常。");
            foreach(var entry in zip.Entries){
                token.ThrowIfCancellationRequested();
                // Every entry must sit under "Windows/", and those 8 characters are stripped to
                // form the manifest-relative path.
                Require(entry.FullName.StartsWith("Windows/",StringComparison.Ordinal),"安装包目录与发布清单不符。");
                var relative=entry.FullName.Substring(8);var output=SafePath(destination??Path.Combine(Path.GetTempPath(),"ChronicleArchiveValidation"),relative);
                // For Unix-made zips, the upper 16 bits hold the file mode, and type 0xA000 marks
                // a symbolic link.
                Require((entry.ExternalAttributes>>16 & 0xF000)!=0xA000,"安装包不能包含符号链接。");
                // seen ignores case, so two entries that differ only in case count as duplicates.
                var isManifest=relative=="install-manifest.json";Require(seen.Add(relative),"压缩包存在重复文件。");
                // The size from the entry header is checked before decompressing; the copy loop
                // below also caps actual bytes, since data can disagree with the header.
                if(isManifest){Require(entry.Length<2097152,"压缩包清单过大。");}else{FileRecord expectedFile;Require(expected.TryGetValue(relative,out expectedFile)&&expectedFile.bytes==entry.Length,"压缩包内容与安装清单不符："+relative);}
                // The embedded manifest is hashed in memory and written directly, bypassing the
                // .incoming step.
                using(var input=entry.Open()){if(isManifest){using(var memory=new MemoryStream()){input.CopyTo(memory);var manifestBytes=memory.ToArray();Require(HashBytes(manifestBytes)==manifestHash,"压缩包内的安装清单校验失败。");if(destination!=null)File.WriteAllBytes(output,manifestBytes);}continue;}
                var expectedFile=expected[relative];
                // A file already at the output path with matching size and hash is counted and
                // skipped, so a retried extraction does not rewrite verified files.
                if(destination!=null&&File.Exists(output)&&new FileInfo(output).Length==expectedFile.bytes&&HashFile(output,token)==expectedFile.sha256){done+=expectedFile.bytes;continue;}
                // The reparse check runs after the directory chain exists, so newly created
                // folders are covered too.
                if(destination!=null){Directory.CreateDirectory(Path.GetDirectoryName(output));NoReparse(output+".incoming");}
                // FileMode.Create overwrites any .incoming file left by an earlier failed attempt;
                // in validation mode the data is still hashed.
                using(var sha=SHA256.Create()){using(var temp=destination==null?Stream.Null:new FileStream(output+".incoming",FileMode.Create,FileAccess.Write,FileShare.None)){
                // Progress is 75 + (done+written)*24/total; at half the total bytes that gives 87.
                var built=new byte[1048576];long written=0;int read;while((read=input.Read(built,0,built.Length))>0){token.ThrowIfCancellationRequested();written+=read;Require(written<=expectedFile.bytes,"解压内容超出清单大小。");temp.Write(built,0,read);sha.TransformBlock(built,0,read,null,0);progress.Report(new ProgressInfo("正在校验并安装游戏  "+relative,75+(int)((done+written)*24/total)));}
                // A size or hash mismatch throws before the rename, so only the .incoming file
                // holds bad data.
                sha.TransformFinalBlock(new byte[0],0,0);Require(written==expectedFile.bytes&&BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant()==expectedFile.sha256,"文件校验失败："+relative);}
                }
                // Delete comes before Move because File.Move here does not overwrite; the swap
                // happens only after the temp stream is closed.
                if(destination!=null){if(File.Exists(output))File.Delete(output);File.Move(output+".incoming",output);}done+=expectedFile.bytes;
                }}}
        // Entries are unique and each must be the manifest or an expected path, so a count of
        // expected+1 means nothing is missing.
        Require(seen.Count==expected.Count+1&&expected.Keys.All(seen.Contains),"安装包缺少游戏文件。");
    }
    /// <summary>
    /// The order matters: check the target, lock, fetch and pin the manifest, check space,
    /// download, verify the archive, extract to staging, then swap. The target is touched only
    /// after every file is verified.
    /// </summary>
    internal static async Task Install(string root,IProgress<ProgressInfo> progress,CancellationToken token){
        root=NormalizeRoot(root);
        // An existing target must be empty, so the later non-recursive delete and the move cannot
        // lose user files.
        Require(!Directory.Exists(root)||!Directory.EnumerateFileSystemEntries(root).Any(),"安装目录已有文件，请选择一个空文件夹；现有游戏可直接选择其安装位置。");
        // Staging and cache are named from root, so they share its parent and volume, and the
        // final Directory.Move stays on one volume.
        var temp=root+"."+2026112001L+".installing";var cache=root+".download-cache";NoReparse(temp);NoReparse(cache);
        var stage=Path.Combine(temp,".chronicle-stage");
        // An existing staging folder is reused only if its marker file holds the expected product
        // and build text; otherwise it is refused, not merged.
        if(Directory.Exists(temp))Require(File.Exists(stage)&&File.ReadAllText(stage)=="PRO-C-Chronicle-Windows:"+2026112001L,"临时安装目录已被其他文件占用。");
        Directory.CreateDirectory(cache);
        // FileShare.None is held for the whole install, so a second launcher's open fails while
        // this one runs.
        using(var cacheLock=new FileStream(Path.Combine(cache,"install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
        using(var client=Client()){
            progress.Report(new ProgressInfo("正在检查游戏安装清单…",0));
            var manifestBytes=await GetManifest(client,token).ConfigureAwait(false);var manifest=ReadManifest(manifestBytes,true);
            var archive=SafePath(cache,"Chronicle-"+2026112001L+".zip.part");var resume=File.Exists(archive)?new FileInfo(archive).Length:0L;
            var extracted=Directory.Exists(temp)?StagedBytes(temp):0L;
            // Needs the remaining archive bytes, plus the remaining extracted bytes, plus 512 MiB
            // headroom. With neither cache nor staging, that is both fixed sizes plus 512 MiB.
            // Math.Max stops oversized leftovers from making a term negative.
            var required=Math.Max(0L,10580861620L-resume)+Math.Max(0L,11278376988L-extracted)+512L*1024*1024;
            Require(new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace>=required,$"磁盘空间不足。首次安装建议预留 {Release.RequiredDiskGB} GB；安装完成后会清理下载缓存。");
            await Download(client,archive,10580861620L,progress,token).ConfigureAwait(false);
            progress.Report(new ProgressInfo("正在校验完整安装包，请稍候…",66));
            // A bad hash deletes the cache, so the next attempt restarts from zero instead of
            // resuming corrupt bytes.
            if(HashFile(archive,token)!="25aded3254f4039861df202a18340c4529afc174b3400e97fb23c850d57a8c37"){File.Delete(archive);throw new IOException("下载文件校验失败，已移除损坏缓存。点击继续下载可重新下载。");}
            // The marker is written before extraction, so a retry recognizes this staging folder
            // and the skip-verified-files path can resume.
            Directory.CreateDirectory(temp);File.WriteAllText(stage,"PRO-C-Chronicle-Windows:"+2026112001L);
            WalkArchive(archive,manifest,temp,progress,token);
            token.ThrowIfCancellationRequested();
            if(Directory.Exists(root))Directory.Delete(root,false);
            // The archive is deleted last; the cache folder and lock file remain.
            Directory.Move(temp,root);File.Delete(Path.Combine(root,".chronicle-stage"));File.Delete(archive);
        }}
    }
    /// <summary>
    /// Recursively sums file sizes, refusing reparse points along the way; Install subtracts the
    /// result from its space estimate.
    /// </summary>
    internal static long StagedBytes(string root){NoReparse(root);long total=0;foreach(var file in Directory.EnumerateFiles(root)){NoReparse(file);total+=new FileInfo(file).Length;}foreach(var directory in Directory.EnumerateDirectories(root))total+=StagedBytes(directory);return total;}
    /// <summary>
    /// Beyond IsInstalled, re-hashes only the two executables against their records in the
    /// installed manifest; path matching here is exact and case-sensitive.
    /// </summary>
    internal static void VerifyLaunch(string root){Require(IsInstalled(root),"尚未完整安装游戏。");var manifest=ReadManifest(File.ReadAllBytes(SafePath(root,"install-manifest.json")),false);foreach(var name in new[]{"PRO_C.exe","PRO_C/Binaries/Win64/PRO_C-Win64-Shipping.exe"}){var item=manifest.files.SingleOrDefault(f=>f.path==name);var file=SafePath(root,name);Require(item!=null&&new FileInfo(file).Length==item.bytes&&HashFile(file,CancellationToken.None)==item.sha256,"游戏程序校验失败，请通过客户端修复或重新安装。");}}
    /// <summary>
    /// Two specific older builds get dedicated migration feeds, newer builds get the stable feed,
    /// and anything below the minimum is refused.
    /// </summary>
    internal static string UpdateFeedIni(string text,long build){Require(build>=2026102302,"当前客户端过旧，请安装官网最新版启动器和游戏。");var url=build==2026102302?"https://download.chronicle-game.example/updates/windows/from-2026102302/manifest.json":build==2026102303?"https://download.chronicle-game.example/updates/windows/from-2026102303/manifest.json":"https://download.chronicle-game.example/updates/windows/stable/manifest.json";
        // The lookbehind split keeps each line's own terminator, so concatenating the lines
        // reproduces untouched lines byte for byte.
        var lines=Regex.Split(text,"(?<=\\n)");bool section=false;int sections=0,urls=0;
        var groupPattern=new Regex(@"^[ \t]*\[(?<name>[^\]\r\n]+)\][ \t]*(?:;[^\r\n]*)?(?:\r?\n)?$",RegexOptions.CultureInvariant);
        // Splits the line into prefix, value (quoted, or bare up to a semicolon), suffix (spaces
        // and comment) and newline. The lazy bare value leaves trailing spaces to the suffix.
        var urlPattern=new Regex(@"^(?<prefix>[ \t]*ManifestUrl[ \t]*=[ \t]*)(?<value>""[^""\r\n]*""|[^;\r\n]*?)(?<suffix>[ \t]*(?:;[^\r\n]*)?)(?<newline>\r?\n?)$",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
        for(int lineIndex=0;lineIndex<lines.Length;lineIndex++){
            string line=lines[lineIndex];
            var group=groupPattern.Match(line);
            // Each header resets tracking; only headers named Chronicle.Update, in any case, open
            // the target section.
            if(group.Success){section=string.Equals(group.Groups["name"].Value,"Chronicle.Update",StringComparison.OrdinalIgnoreCase);if(section)sections++;continue;}
            // A line starting with "[" that failed the header pattern aborts rather than being
            // read as a key.
            Require(!Regex.IsMatch(line,@"^[ \t]*\["),"更新配置节格式无效，请检查 UserGame.ini。");
            if(!section||!Regex.IsMatch(line,@"^[ \t]*ManifestUrl[ \t]*=",RegexOptions.CultureInvariant|RegexOptions.IgnoreCase))continue;
            var assignment=urlPattern.Match(line);Require(assignment.Success,"更新地址格式无效，请检查 UserGame.ini。");urls++;
            string value=assignment.Groups["value"].Value,unwrapped=value;bool quoted=value.Length>=2&&value[0]=='"'&&value[value.Length-1]=='"';
            if(quoted)unwrapped=value.Substring(1,value.Length-2);
            // Only known official feed values may be replaced; a custom value aborts with the file
            // untouched.
            Require(unwrapped=="https://download.chronicle-game.example/updates/windows/stable/manifest.json"||unwrapped=="https://download.chronicle-game.example/updates/windows/from-2026102302/manifest.json"||unwrapped=="https://download.chronicle-game.example/updates/windows/from-2026102303/manifest.json"||unwrapped=="https://download.chronicle-game.example/updates/windows/from-2026102503/manifest.json","当前游戏使用自定义更新地址，请先手动检查 UserGame.ini；启动器保留了该设置。");
            // Keeps the quoting style and comment: ManifestUrl = "old" ; note becomes ManifestUrl
            // = "new" ; note.
            lines[lineIndex]=assignment.Groups["prefix"].Value+(quoted?"\""+url+"\"":url)+assignment.Groups["suffix"].Value+assignment.Groups["newline"].Value;
        }
        // Exactly one target section and one ManifestUrl line are required.
        Require(sections==1&&urls==1,"更新配置缺失或重复，请检查 UserGame.ini。");return string.Concat(lines);
    }
    /// <summary>
    /// A missing INI is accepted only for the pinned build whose manifest does not list it, and a
    /// default section is then written; an existing file must be at most 128 KiB.
    /// </summary>
    internal static void ConfigureUpdateFeed(string root){
        root=NormalizeRoot(root);
        var manifest=ReadManifest(File.ReadAllBytes(SafePath(root,"install-manifest.json")),false);
        var file=SafePath(root,"PRO_C/Config/UserGame.ini");
        bool exists=File.Exists(file);
        Require(exists?new FileInfo(file).Length<=131072:manifest.build==2026112001L&&manifest.files.All(f=>!string.Equals(f.path,"PRO_C/Config/UserGame.ini",StringComparison.OrdinalIgnoreCase)),"更新配置缺失或过大，请检查游戏安装。");
        var expectedBytes=exists?File.ReadAllBytes(file):new byte[0];
        // The decoder follows the BOM (UTF-8, UTF-16 LE or BE, otherwise UTF-8) and throws on
        // invalid bytes. The BOM bytes are copied back unchanged on write.
        Encoding encoding=new UTF8Encoding(false,true);int preamble=0;
        if(expectedBytes.Length>=3&&expectedBytes[0]==0xEF&&expectedBytes[1]==0xBB&&expectedBytes[2]==0xBF)preamble=3;
        else if(expectedBytes.Length>=2&&expectedBytes[0]==0xFF&&expectedBytes[1]==0xFE){encoding=new UnicodeEncoding(false,false,true);preamble=2;}
        else if(expectedBytes.Length>=2&&expectedBytes[0]==0xFE&&expectedBytes[1]==0xFF){encoding=new UnicodeEncoding(true,false,true);preamble=2;}
        var original=encoding.GetString(expectedBytes,preamble,expectedBytes.Length-preamble);
        var text=exists?UpdateFeedIni(original,manifest.build):"[Chronicle.Update]\r\nManifestUrl="+"\""+"https://download.chronicle-game.example/updates/windows/stable/manifest.json"+"\""+"\r\nChannel=stable\r\nAllowUnpublishedFeed=False\r\n";
        if(text==original)return;
        var body=encoding.GetBytes(text);var bytes=new byte[preamble+body.Length];Array.Copy(expectedBytes,bytes,preamble);Array.Copy(body,0,bytes,preamble,body.Length);
        // A unique temp name beside the file keeps File.Replace on one volume and lets CreateNew
        // refuse to overwrite.
        var temp=file+".launcher-"+Guid.NewGuid().ToString("N")+".tmp";
        try{
            Directory.CreateDirectory(Path.GetDirectoryName(file));NoReparse(temp);
            // Flush(true) forces the bytes to disk before the swap.
            using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
            NoReparse(file);
            // Re-reading and comparing with the bytes parsed earlier aborts if another program
            // edited the file meanwhile.
            if(exists){Require(File.ReadAllBytes(file).SequenceEqual(expectedBytes),"更新配置同时被其他程序修改，请重试启动。");File.Replace(temp,file,null);}
            else File.Move(temp,file);
        }finally{if(File.Exists(temp))File.Delete(temp);}
    }
    internal static bool NeedsRuntime()
    {
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
        {
            // A missing key, or an Installed value other than 1, means the runtime must be
            // installed.
            return key == null || Convert.ToInt32(key.GetValue("Installed", 0)) != 1;
        }
    }
    internal static void InstallRuntime(string root)
    {
        var manifest = ReadManifest(File.ReadAllBytes(SafePath(root, "install-manifest.json")), false);
        var item = manifest.files.SingleOrDefault(f => f.path == "Engine/Extras/Redist/en-us/vc_redist.x64.exe");
        var file = SafePath(root, "Engine/Extras/Redist/en-us/vc_redist.x64.exe");
        // The redistributable must match its manifest hash before it is launched.
        Require(item != null && HashFile(file, CancellationToken.None) == item.sha256,
            "Microsoft 运行库安装程序校验失败。");
        using (var process = Process.Start(new ProcessStartInfo(file, "/install /passive /norestart")
        {
            WorkingDirectory = root,
            UseShellExecute = true
        }))
        {
            process.WaitForExit();
            // Accepts 0 (success), 1638 (another version already installed) and 3010 (success,
            // restart required).
            Require(new[] { 0, 1638, 3010 }.Contains(process.ExitCode),
                "Microsoft 运行库未安装完成，请允许 Windows 安装提示后重试。");
        }
    }
}
