/*
 * Keeps chunked file uploads for chat threads in one directory, with each upload stored as a data
 * file plus a JSON metadata file named by a 32-hex id, and an in-memory record table rebuilt from
 * those metadata files at startup. Upload validates a chunk, creates the record on the first
 * chunk, then appends or checks retried bytes until the file reaches its declared size. Resolve
 * and MarkReferenced turn finished uploads into message attachments and pin them against deletion.
 * RegisterChatImage, ChatImages and ReadChatImage link small images to chat messages and serve
 * them back in chunks. All record changes happen under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
namespace CodexHud.Native
{
 public sealed class AttachmentStore
 {
  /// <summary>
  /// ChunkSize is 196608 bytes, and the storage cap counts the declared sizes of every record,
  /// finished or not.
  /// </summary>
  const long MaxFile = 20L * 1024 * 1024; public const int ChunkSize = 192 * 1024; const long MaxStorage = 500L * 1024 * 1024;
  static readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase){"png","jpg","jpeg","webp","txt","md","csv","tsv","json","jsonl","xml","yaml","yml","log","ini","toml","html","css","scss","js","cjs","mjs","jsx","ts","tsx","vue","svelte","php","py","rb","go","rs","java","c","cpp","h","hpp","cs","sql","sh","ps1","bat","pdf","doc","docx","xls","xlsx","ppt","pptx","rtf","odt","ods"};
  /// <summary>
  /// The gate lock guards records and the file operations that must stay in step with them.
  /// </summary>
  readonly string directory; readonly Dictionary<string,Record> records=new Dictionary<string,Record>(StringComparer.OrdinalIgnoreCase); readonly object gate=new object();
  /// <summary>
  /// The pattern matches only 32-character metadata names, so data files are never parsed;
  /// unreadable or invalid metadata files are skipped silently.
  /// </summary>
  public AttachmentStore(string directory){ this.directory=Path.GetFullPath(directory); Directory.CreateDirectory(this.directory); foreach(var meta in Directory.GetFiles(this.directory,"????????????????????????????????.json")){ try{ var r=Record.From(JObject.Parse(File.ReadAllText(meta))); if(r!=null)records[r.Id]=r; }catch{} } }
  /// <summary>
  /// Deleting needs a well-formed id but no chunk fields.
  /// </summary>
  public JObject Upload(JObject body){ var thread=(string)body["threadId"]; if(string.IsNullOrEmpty(thread)||thread.Length>200)throw new HudException("请先选择会话",400); if((string)body["operation"]=="delete"){ if(body["uploadId"]?.Type!=JTokenType.String||!Regex.IsMatch((string)body["uploadId"],"^[a-f0-9]{32}$"))throw new HudException("附件 ID 无效",400); return Delete(thread,(string)body["uploadId"]); }
   // Reject malformed control/chunk fields before staging any file state.
   if(body["size"]?.Type!=JTokenType.Integer||body["offset"]?.Type!=JTokenType.Integer||body["final"]?.Type!=JTokenType.Boolean||body["name"]?.Type!=JTokenType.String||body["base64"]?.Type!=JTokenType.String)throw new HudException("附件分块参数无效",400);
   // Backslashes become slashes so GetFileName drops any directory part a client sends. The
   // extension must be on the allowlist.
   var name=Path.GetFileName((((string)body["name"])??"").Replace('\\','/')); var ext=Path.GetExtension(name).TrimStart('.').ToLowerInvariant(); var size=body.Value<long?>("size")??0; var offset=body.Value<long?>("offset")??-1; var final=body.Value<bool?>("final"); if(string.IsNullOrEmpty(name)||name.Length>200||name.Any(char.IsControl)||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||!Extensions.Contains(ext))throw new HudException("不支持此附件类型",400); if(size<=0||size>MaxFile)throw new HudException("附件大小需在 20MB 以内",413);
   // The length cap is 262144 characters, four for every three bytes of ChunkSize. The pattern
   // accepts only padded base64 whose length is a multiple of four.
   var base64=(string)body["base64"]; if(offset<0||offset>size||final==null||string.IsNullOrEmpty(base64)||base64.Length>ChunkSize*4/3||!Regex.IsMatch(base64,"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$"))throw new HudException("附件分块参数无效",400);
   // Final must be true exactly when the chunk ends at size. For size 300000, the chunk at offset
   // 0 holds 196608 bytes with final false, and the chunk at 196608 holds 103392 with final true.
   byte[] data; try{data=Convert.FromBase64String(base64);}catch{throw new HudException("附件分块内容无效",400);} if(data.Length==0||data.Length>ChunkSize||offset+data.Length>size||final.Value!=(offset+data.Length==size))throw new HudException("附件分块大小无效",400);
   // A caller-chosen uploadId that is unknown is used as the new record's id. A new record must
   // start at offset 0 and pass the quota. Its empty file and metadata are written before any
   // data.
   lock(gate){ Record r=null; var uploadId=(string)body["uploadId"]; if(!string.IsNullOrEmpty(uploadId)){ if(!Regex.IsMatch(uploadId,"^[a-f0-9]{32}$"))throw new HudException("附件 ID 无效",400); records.TryGetValue(uploadId,out r); if(r!=null&&r.ThreadId!=thread)throw new HudException("附件不存在",404); if(r!=null&&(r.Name!=name||r.Size!=size))throw new HudException("附件信息不一致",400);} if(r==null){ if(offset!=0)throw new HudException("附件首块偏移无效",400); long used=records.Values.Sum(x=>x.Size); if(used+size>MaxStorage)throw new HudException("附件存储已满，请清理电脑 HUD 附件目录",507); r=new Record{Id=string.IsNullOrEmpty(uploadId)?RandomId():uploadId,ThreadId=thread,Name=name,Size=size,Extension=ext,Mime=Mime(ext)}; File.WriteAllBytes(FileName(r),new byte[0]); records[r.Id]=r; Save(r); }
    // The file's current length is the authority on progress. A fresh chunk must start exactly
    // there and is refused once the upload is complete.
    var file=FileName(r); var received=new FileInfo(file).Length; if(offset<received){ // Resume acknowledgement: duplicate prefixes are accepted only
      // when byte-for-byte identical; overlapping mismatches are rejected.
      if(offset+data.Length>received)throw new HudException("附件分块重试与已收到内容重叠",409); using(var old=File.OpenRead(file)){old.Position=offset;var existing=new byte[data.Length];old.Read(existing,0,existing.Length);if(!existing.SequenceEqual(data))throw new HudException("附件重试内容不一致",409);} } else { if(r.Complete||offset!=received)throw new HudException("附件分块顺序错误",409); using(var fs=File.Open(file,FileMode.Append,FileAccess.Write,FileShare.None))fs.Write(data,0,data.Length); }
    // Image types are checked against their actual bytes only when the last byte arrives; a
    // mismatch removes the file, the metadata and the record. The returned offset tells the client
    // where to send the next chunk.
    var newLength=new FileInfo(file).Length; if(newLength==r.Size&&!r.Complete){ if(IsImage(r.Extension)&&!DesktopImageCache.IsSupportedImageBytes(File.ReadAllBytes(file),r.Name)){File.Delete(file);records.Remove(r.Id);File.Delete(MetaFile(r));throw new HudException("图片格式与内容不一致",400);} r.Complete=true; Save(r);} return new JObject{["uploadId"]=r.Id,["offset"]=newLength,["complete"]=r.Complete,["attachmentId"]=r.Complete?r.Id:null}; }
  }
  /// <summary>
  /// Requires the file still to be on disk as well as a matching finished record.
  /// </summary>
  public bool HasComplete(string id,string thread,string name){ lock(gate) return records.TryGetValue(id,out var r)&&r.Complete&&r.ThreadId==thread&&r.Name==name&&File.Exists(FileName(r)); }
  JObject Delete(string thread,string id)
  {
   lock(gate){
    // An unknown id counts as already deleted, so repeating a delete succeeds.
    if(string.IsNullOrEmpty(id)||!records.TryGetValue(id,out var r))return new JObject{["deleted"]=true};
    // Records marked Referenced by a sent message or a chat image can no longer be removed here.
    if(r.ThreadId!=thread)throw new HudException("附件不存在",404); if(r.Referenced)throw new HudException("已提交的附件需保留供会话读取",409);
    File.Delete(FileName(r)); File.Delete(MetaFile(r)); records.Remove(id); return new JObject{["deleted"]=true};
   }
  }
  /// <summary>
  /// A message may carry up to eight distinct ids, each complete, owned by the thread and present
  /// on disk, together at most 40MB. One bad id fails the whole list. The results include the local
  /// path.
  /// </summary>
  public List<JObject> Resolve(JArray ids,string thread){lock(gate){ if(ids==null)return new List<JObject>(); if(ids.Count>8||ids.Select(x=>(string)x).Distinct().Count()!=ids.Count)throw new HudException("每条消息最多 8 个不同附件",400); long total=0; var result=new List<JObject>(); foreach(var token in ids){var id=(string)token; if(string.IsNullOrEmpty(id)||!records.TryGetValue(id,out var r)||!r.Complete||r.ThreadId!=thread||!File.Exists(FileName(r)))throw new HudException("附件未完成或不属于此会话",404); total+=r.Size; result.Add(new JObject{["id"]=id,["name"]=r.Name,["mime"]=r.Mime,["size"]=r.Size,["path"]=FileName(r)});} if(total>40L*1024*1024)throw new HudException("每条消息附件总大小不能超过 40MB",413); return result; } }
  /// <summary>
  /// Ids without a record are skipped; each match is saved at once so the pin survives a restart.
  /// </summary>
  public void MarkReferenced(IEnumerable<JObject> files){lock(gate){foreach(var f in files??Enumerable.Empty<JObject>()) if(records.TryGetValue((string)f["id"],out var r)){r.Referenced=true;Save(r);}}}
  /// <summary>
  /// Resolve checks ownership and completeness first. An image may be bound to one message and
  /// anchor only; repeating the same pair is accepted. On first binding it gets the next order, so
  /// if the largest existing order is 3 it gets 4.
  /// </summary>
  public JObject RegisterChatImage(string thread,string message,string after,string id){var a=Resolve(new JArray(id),thread).Single(); if(!((string)a["mime"]??"").StartsWith("image/")||a.Value<long>("size")>512L*1024)throw new HudException("聊天预览需为 512KB 以内的图片",413); lock(gate){var r=records[id]; if(r.ChatMessageId!=null&&(r.ChatMessageId!=message||r.ChatAfterId!=(after??"")))throw new HudException("图片已关联其他消息",409); r.ChatMessageId=message;r.ChatAfterId=after??"";r.Referenced=true;r.ChatOrder=r.ChatOrder==0?records.Values.Max(x=>x.ChatOrder)+1:r.ChatOrder;Save(r);} return new JObject{["ok"]=true};}
  public JArray ChatImages(string thread){lock(gate)return new JArray(records.Values.Where(x=>x.ThreadId==thread&&x.Complete&&x.ChatMessageId!=null).OrderBy(x=>x.ChatOrder).Select(x=>new JObject{["id"]=x.Id,["messageId"]=x.ChatMessageId,["afterId"]=x.ChatAfterId,["name"]=x.Name}));}
  /// <summary>
  /// The lock covers only the lookup. Each call returns at most ChunkSize bytes, so with size
  /// 300000 and offset 196608 it reads 103392 bytes, nextOffset is 300000 and done is true.
  /// </summary>
  public JObject ReadChatImage(string thread,string id,long offset){Record r;lock(gate)records.TryGetValue(id??"",out r);if(r==null||r.ChatMessageId==null||r.ThreadId!=thread)throw new HudException("图片不存在",404);if(offset<0||offset>=r.Size)throw new HudException("图片读取位置无效",400);using(var fs=File.OpenRead(FileName(r))){fs.Position=offset;var bytes=new byte[(int)Math.Min(ChunkSize,r.Size-offset)];var n=fs.Read(bytes,0,bytes.Length);return new JObject{["id"]=r.Id,["name"]=r.Name,["offset"]=offset,["mime"]=r.Mime,["size"]=r.Size,["data"]=Convert.ToBase64String(bytes,0,n),["nextOffset"]=offset+n,["done"]=offset+n==r.Size};}}
  /// <summary>
  /// Both files share the id, so the data file's name carries the allowlisted extension.
  /// </summary>
  string FileName(Record r){return Path.Combine(directory,r.Id+"."+r.Extension);} string MetaFile(Record r){return Path.Combine(directory,r.Id+".json");}
  /// <summary>
  /// Rewrites the whole metadata file on each state change.
  /// </summary>
  void Save(Record r){File.WriteAllText(MetaFile(r),r.ToJson().ToString(Formatting.None));}
  /// <summary>
  /// 16 random bytes give 32 lowercase hex characters, the form every id check expects.
  /// </summary>
  static string RandomId(){using(var rng=RandomNumberGenerator.Create()){var b=new byte[16];rng.GetBytes(b);return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}}
  static bool IsImage(string ext){return new[]{"png","jpg","jpeg","webp"}.Contains(ext);}
  static string Mime(string ext){switch(ext){case "png":return "image/png"; case "jpg":case "jpeg":return "image/jpeg"; case "webp":return "image/webp"; default:return "application/octet-stream";}}
  /// <summary>
  /// From returns null for a bad id or an extension off the allowlist. A missing mime is derived
  /// from the extension. The order is stored under "chatImportedOrder".
  /// </summary>
  sealed class Record{public string Id,ThreadId,Name,Extension,Mime,ChatMessageId,ChatAfterId;public long Size;public bool Complete,Referenced;public int ChatOrder;public JObject ToJson(){return new JObject{["id"]=Id,["threadId"]=ThreadId,["name"]=Name,["size"]=Size,["extension"]=Extension,["mime"]=Mime,["complete"]=Complete,["referenced"]=Referenced,["chatMessageId"]=ChatMessageId,["chatAfterId"]=ChatAfterId,["chatImportedOrder"]=ChatOrder};} public static Record From(JObject o){var id=o.Value<string>("id");if(id==null||!Regex.IsMatch(id,"^[a-f0-9]{32}$")||!Extensions.Contains(o.Value<string>("extension")??""))return null;return new Record{Id=id,ThreadId=(string)o["threadId"],Name=(string)o["name"],Size=o.Value<long>("size"),Extension=o.Value<string>("extension"),Mime=o.Value<string>("mime")??AttachmentStore.Mime(o.Value<string>("extension")),Complete=o.Value<bool>("complete"),Referenced=o.Value<bool>("referenced"),ChatMessageId=(string)o["chatMessageId"],ChatAfterId=(string)o["chatAfterId"],ChatOrder=o.Value<int>("chatImportedOrder")};}}
 }
}
