/*
 * Drives a two-step activation against the management server and keeps the pending request in a
 * per-user encrypted file between steps. Inspect posts the ticket with a client ID of 0 and
 * returns a preview. Activate checks that preview against any saved request, saves the request,
 * then posts again with the confirmed client ID and checks the reply. StoreCredential takes the
 * ticket and request secret from that saved request, and Complete deletes it, so StoreCredential
 * has to run before Complete. Every read rejects a saved request that belongs to a different ID.
 */
using System; using System.Net.Http; using System.Threading.Tasks; using System.Text.Json; using System.Net.Http.Json; using System.Text.RegularExpressions; using System.Security.Cryptography; using System.Linq; using System.IO;
namespace FenraFen;
internal static class InstallationTicketService{
 static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ALREVIK","Implantacao");
 /// <summary>
 /// Holds at most one pending request: Read returns null when the file is absent, and Save replaces
 /// it whole.
 /// </summary>
 static readonly string StatePath=Path.Combine(Folder,"pending.dpapi");
 /// <summary>
 /// CreatedAt is Unix seconds, set on the first save and carried over on every resume. An empty
 /// DisplayName is reported as null by SavedDisplayName.
 /// </summary>
 sealed record Pending(string RustdeskId,int ClientId,string RequestSecret,string Ticket,long CreatedAt,string DisplayName="");
 /// <summary>
 /// The 16384-byte cap is applied to the encrypted bytes before they are decrypted.
 /// </summary>
 static Pending Read(){NativeIdentity.CheckPath(StatePath); if(!File.Exists(StatePath))return null; var raw=File.ReadAllBytes(StatePath); if(raw.Length>16384)throw new IOException("Cadastro pendente inválido. Contate o suporte.");
  // The decrypted JSON is zeroed even when parsing or validation throws. Each field must have the
  // same shape that NewSecret and Valid produce, such as a 43-character secret.
  var p=ProtectedData.Unprotect(raw,null,DataProtectionScope.CurrentUser); try{var s=JsonSerializer.Deserialize<Pending>(p)??throw new IOException("Cadastro pendente inválido."); if(s.ClientId<1||!Regex.IsMatch(s.RustdeskId,"\\A[0-9]{6,16}\\z")||!Regex.IsMatch(s.RequestSecret,"\\A[A-Za-z0-9_-]{43}\\z")||!Valid(s.Ticket))throw new IOException("Cadastro pendente inválido. Contate o suporte.");return s;}finally{CryptographicOperations.ZeroMemory(p);}}
 /// <summary>
 /// A ticket is a fixed prefix followed by 43 URL-safe base64 characters, the same length that
 /// NewSecret emits.
 /// </summary>
 internal static bool Valid(string ticket)=>Regex.IsMatch(ticket,"\\AALREVIK2\\.[A-Za-z0-9_-]{43}\\z");
 /// <summary>
 /// Trims before measuring, so "  Recepção  " passes as 8 characters. The limit counts UTF-16
 /// chars, not visible letters.
 /// </summary>
 internal static string ValidateDisplayName(string name){name=name.Trim();int n=name.Length;if(n<1||n>80||name.Any(char.IsControl))throw new InvalidOperationException("Informe o nome de exibição, com até 80 caracteres. Exemplo: Recepção - Maria.");return name;}
 internal static string SavedDisplayName(string id){var s=Read();if(s!=null&&s.RustdeskId!=id)throw new IOException("Cadastro pendente de outro ID.");return string.IsNullOrEmpty(s?.DisplayName)?null:s.DisplayName;}
 internal static string SavedTicket(string id){var s=Read();if(s!=null&&s.RustdeskId!=id)throw new IOException("O cadastro pendente pertence a outro ID. Contate o suporte.");return s?.Ticket;}
 /// <summary>
 /// Each POST builds its own handler with redirects off, a 25-second timeout, a 1 MiB response cap
 /// and here a JSON depth limit of 8. The name is validated again here, so Inspect also rejects a
 /// bad name before sending.
 /// </summary>
 static async Task<JsonDocument> Send(string ticket,string id,string secret,int clientId,string displayName){if(!Valid(ticket))throw new InstallationFailure(InstallFailureKind.Code);using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(25),MaxResponseContentBufferSize=1048576};using var response=await http.PostAsJsonAsync("https://manager.example/implantacao/ativar",new{code=ticket,rustdesk_id=id,hostname=ValidateDisplayName(displayName),request_secret=secret,confirmed_client_id=clientId});InstallationDiagnostics.CheckResponse(response);return JsonDocument.Parse(await response.Content.ReadAsStringAsync(),new JsonDocumentOptions{MaxDepth=8});}
 /// <summary>
 /// The secret is chosen in order: the saved one, then pairingSecret, then a fresh one, so a
 /// resumed preview reuses the secret on disk. The client check runs after the server call, so a
 /// preview for another client throws instead of being returned.
 /// </summary>
 internal static async Task<Preview> Inspect(string ticket,string id,string displayName,string pairingSecret=null){var state=Read();if(state!=null&&state.RustdeskId!=id)throw new IOException("Cadastro pendente de outro ID. Contate o suporte.");using var doc=await Send(ticket,id,state?.RequestSecret??pairingSecret??NewSecret(),0,displayName);var r=doc.RootElement;var preview=new Preview(r.GetProperty("client_id").GetInt32(),r.GetProperty("client").GetString()??"",r.GetProperty("expires").GetInt64());InstallationDiagnostics.ValidatePreview(preview.ClientId,preview.Client,preview.Expires);if(state!=null&&state.ClientId!=preview.ClientId)throw new IOException("Há uma instalação pendente para outro cliente. Contate o suporte antes de alterar o vínculo.");return preview;}
 internal sealed record Preview(int ClientId,string Client,long Expires);
 /// <summary>
 /// Expects the preview from Inspect. A saved request must match both this ID and the preview's
 /// client ID.
 /// </summary>
 internal static async Task<DeploymentCode> Activate(string ticket,string id,Preview preview,string displayName,string pairingSecret=null){var state=Read();if(state!=null&&(state.RustdeskId!=id||state.ClientId!=preview.ClientId))throw new IOException("Cadastro pendente divergente. Contate o suporte.");
  // Uma retomada do Suporte Integrado deve apresentar exatamente o mesmo
  // nome exibido antes da queda, inclusive mantendo maiúsculas/minúsculas.
  displayName=ValidateDisplayName(displayName);
  if(!string.IsNullOrEmpty(state?.DisplayName)&&state.DisplayName!=displayName)throw new IOException("Retome o cadastro com o nome de exibição escolhido anteriormente: "+state.DisplayName);
  // Persistimos o pedido antes da conexão para que uma queda de rede não faça o
  // técnico cadastrar em duplicidade o mesmo equipamento na retomada.
  state=new Pending(id,preview.ClientId,state?.RequestSecret??pairingSecret??NewSecret(),ticket,state?.CreatedAt??DateTimeOffset.UtcNow.ToUnixTimeSeconds(),displayName);Save(state);
  // Sends the trimmed name stored in state rather than the raw argument.
  using var doc=await Send(ticket,id,state.RequestSecret,preview.ClientId,state.DisplayName);var r=doc.RootElement;
  // The reply must carry the preview's client ID and client name. If this throws, the saved
  // request stays on disk, so a retry reuses its secret.
  if(r.GetProperty("client_id").GetInt32()!=preview.ClientId||r.GetProperty("client").GetString()!=preview.Client)throw new IOException("Cliente retornado divergente. Nenhum componente local foi vinculado.");
  // Equal management and chat values are rejected. The result is encoded and parsed back against
  // id before it is returned.
  var result=new DeploymentCode(r.GetProperty("version").GetInt32(),r.GetProperty("computer_id").GetInt32(),r.GetProperty("rustdesk_id").GetString(),r.GetProperty("computer").GetString(),r.GetProperty("client").GetString(),r.GetProperty("management").GetString(),r.GetProperty("chat").GetString(),r.GetProperty("expires").GetInt64());if(result.Management==result.Chat)throw new IOException("Credenciais de componentes inválidas.");return DeploymentCode.Parse(result.Encode(),id);
 }

 /// <summary>
 /// Writes a new temp file in the same folder, flushes it to disk, then moves it over the state
 /// file, so the state file is replaced only after the new content is fully written. The finally
 /// block zeroes the plaintext JSON and removes any leftover temp file.
 /// </summary>
 static void Save(Pending state){MachineProvisioning.PrivateFolder(Folder,System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value);NativeIdentity.CheckPath(StatePath);var tmp=Path.Combine(Folder,Guid.NewGuid().ToString("N")+".tmp");var l=JsonSerializer.SerializeToUtf8Bytes(state);try{using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(ProtectedData.Protect(l,null,DataProtectionScope.CurrentUser));f.Flush(true);}File.Move(tmp,StatePath,true);}finally{CryptographicOperations.ZeroMemory(l);if(File.Exists(tmp))File.Delete(tmp);}}
 /// <summary>
 /// Does nothing when no file exists.
 /// </summary>
 internal static void Complete(){NativeIdentity.CheckPath(StatePath);if(File.Exists(StatePath))File.Delete(StatePath);}
 /// <summary>
 /// 32 random bytes give 44 base64 characters ending in one '='. Trimming it leaves 43, and '+' and
 /// '/' become '-' and '_'.
 /// </summary>
 internal static string NewSecret()=>Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_');
 /// <summary>
 /// Takes the ticket and secret from the saved request, not from arguments. Fails if Activate never
 /// saved one or Complete has already removed it.
 /// </summary>
 internal static async Task StoreCredential(string id,int computerId,string password,string operationId){var s=Read()??throw new IOException("Pedido de instalação pendente ausente.");if(s.RustdeskId!=id)throw new IOException("Pedido de outro computador.");
  using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(25),MaxResponseContentBufferSize=1048576};
  // Succeeds only when stored is true and computer_id equals the computer ID passed in by the
  // caller.
  using var response=await http.PostAsJsonAsync("https://manager.example/implantacao/credencial",new{code=s.Ticket,request_secret=s.RequestSecret,rustdesk_id=id,password,operation_id=operationId});InstallationDiagnostics.CheckResponse(response);using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync());if(!doc.RootElement.GetProperty("stored").GetBoolean()||doc.RootElement.GetProperty("computer_id").GetInt32()!=computerId)throw new IOException("Confirmação do cofre divergente.");
 }
}
