/*
 * Uploads a photo file to the node in resumable chunks through the /Folders/View handlers. Upload
 * hashes the whole file and builds a session key from the base address, storage, folder, name and
 * that hash. It uses readSession and saveSession to resume a session the node still knows. It then
 * sends 8 MiB chunks from the offset the node reports, asks the node to complete, and polls while
 * it is processing. The saved session is cleared once the node reports complete with a result.
 */
using System.Net.Http.Headers;using System.Net.Http.Json;using System.Security.Cryptography;using System.Text.Json.Nodes;
namespace BranoNex;
internal sealed class PhotoChunkUploader(HttpClient http,string csrf,Func<string,string> readSession,Action<string,string> saveSession){
 /// <summary>
 /// A null body means GET, and anything else is POSTed as JSON. Any non-success status becomes
 /// InvalidOperationException, which Upload relies on to treat a lost saved session as a fresh
 /// start.
 /// </summary>
 private async Task<JsonObject> Request(string handler,object? body,CancellationToken token){using HttpRequestMessage request=new(body is null?HttpMethod.Get:HttpMethod.Post,"/Folders/View?handler="+handler);request.Headers.TryAddWithoutValidation("RequestVerificationToken",csrf);
 if(body is not null)request.Content=JsonContent.Create(body);using HttpResponseMessage response=await http.SendAsync(request,token);
 if(!response.IsSuccessStatusCode)throw new InvalidOperationException($"Import paused: node returned {(int)response.StatusCode}. Sign in again if needed, then retry.");
 return(await JsonNode.ParseAsync(await response.Content.ReadAsStreamAsync(token),cancellationToken:token) as JsonObject)??throw new InvalidOperationException("The node did not return an upload receipt.");}
 internal async Task Upload(string file,string name,string folder,string storage,Action<string> report,CancellationToken token)
 {
  // Because the key includes the full-file hash, the same file sent to the same target resumes its
  // session, while changed content gets a new key.
  await using FileStream stream=File.OpenRead(file);var hash=Convert.ToHexStringLower(await SHA256.HashDataAsync(stream,token));
  var key="photo-upload:"+Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(http.BaseAddress+storage+folder+name+hash)));
  // If the status check fails with a non-success code, a new session is begun. Only a missing or
  // empty saved ID skips the check entirely.
  JsonObject? session=null;var saved=readSession(key);if(saved is {Length:>0}){try{session=await Request("ChunkUploadStatus&sessionId="+Uri.EscapeDataString(saved),null,token);}catch(InvalidOperationException){}}
  if(session is null || session["state"]?.GetValue<string>()=="failed")session=await Request("BeginChunkUpload",new{name,folder,length=stream.Length,storage,sha256=hash},token);
  // The session ID is saved before any chunk is sent, so an interrupted upload can resume. 8<<20
  // gives 8 388 608 bytes per chunk.
  var id=session["id"]!.GetValue<string>();saveSession(key,id);var buffer=new byte[8<<20];
  while(session["state"]?.GetValue<string>()=="receiving"&&session["offset"]!.GetValue<long>()<stream.Length){
   // The offset the node reports, not a local counter, decides where to read, so a resumed session
   // continues from what the node already holds.
   token.ThrowIfCancellationRequested();long offset=session["offset"]!.GetValue<long>();stream.Position=offset;int count=await stream.ReadAsync(buffer,token);if(count==0)throw new IOException("Photo file ended unexpectedly.");
   // Each chunk is sent with its offset and its own SHA-256 hex digest in the query string.
   var digest=Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0,count)));using HttpRequestMessage request=new(HttpMethod.Post,$"/Folders/View?handler=UploadChunk&sessionId={Uri.EscapeDataString(id)}&offset={offset}&sha256={digest}");
   request.Headers.TryAddWithoutValidation("RequestVerificationToken",csrf);request.Content=new ByteArrayContent(buffer,0,count);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
   using HttpResponseMessage response=await http.SendAsync(request,token);response.EnsureSuccessStatusCode();
   session=(await JsonNode.ParseAsync(await response.Content.ReadAsStreamAsync(token),cancellationToken:token))!.AsObject();
   // If the node still says receiving but its offset has not moved past the one just sent, the
   // loop would repeat forever, so it fails instead. Progress example: offset 8 388 608, count 4
   // 194 304 and length 12 582 912 give 100%. Math.Max prevents division by zero for an empty
   // file.
   if(session["state"]?.GetValue<string>()=="receiving"&&session["offset"]!.GetValue<long>()<=offset)throw new IOException("The node did not acknowledge this chunk.");report($"Uploading {name} · {Math.Min(100,(offset+count)*100/Math.Max(1,stream.Length))}%");}
  // Completion is requested only while the node is still receiving. A session already processing
  // or complete skips this step.
  if(session["state"]?.GetValue<string>()=="receiving")session=await Request("CompleteChunkUpload",new{id},token);
  while(session["state"]?.GetValue<string>()=="processing"){report("Verifying "+name+" on your node…");await Task.Delay(2_000,token);
   session=await Request("ChunkUploadStatus&sessionId="+Uri.EscapeDataString(id),null,token);}
  if(session["state"]?.GetValue<string>()!="complete"||session["result"] is null)throw new IOException("The node has not verified this file. Retry the import to resume.");
  // An empty value clears the saved session, which the resume check at the top treats as having
  // none.
  saveSession(key,"");
 }
}
