/*
 * Options are reconciled in a fixed order: the ID is checked, every key is read, only differing
 * keys are written, the desired keys are read back, and the ID is checked again.
 */
namespace CysaVex;

public sealed record ApplyResult(string Status,string Error,Dictionary<string,string> Options);

public static class ConfigurationEngine
{
    public static readonly string[] Keys=["enable-keyboard","enable-clipboard","enable-file-transfer","enable-audio","enable-camera","enable-terminal","enable-tunnel","enable-remote-restart","enable-remote-printer","enable-block-input","enable-privacy-mode","access-mode"];
    public static bool ValidValue(string key,string value)=>Keys.Contains(key)&&(key=="access-mode"?value=="custom":value is "Y"or"N");
    public static async Task<ApplyResult> Apply(INativeOptions native,string expectedId,Dictionary<string,string> desired)
    {
        var observed=new Dictionary<string,string>();
        // A non-empty request must contain access-mode "custom" and only valid pairs.
        // {"enable-audio":"N"} alone fails because access-mode is missing.
        if(desired.Count>0&&(desired.GetValueOrDefault("access-mode")!="custom"||desired.Any(kv=>!ValidValue(kv.Key,kv.Value))))return new("failed","native-failed",observed);
        try
        {
            var before=await native.Run("--get-id");
            if(before!=expectedId)return new("failed","identity-mismatch",observed);
            foreach(var key in Keys)
            {
                string value=await native.Run("--option",key);
                // An empty string counts as an unset option. Any other unexpected value is sent to
                // the catch.
                if(key=="access-mode"&&value is not("custom"or"full"or"view"or"")||key!="access-mode"&&value is not("Y"or"N"or""))throw new InvalidOperationException("native-failed");
                observed[key]=value;
            }
            foreach(var key in Keys.Where(desired.ContainsKey))
                if(observed[key]!=desired[key])await native.Run("--option",key,desired[key]);
            foreach(var key in desired.Keys)observed[key]=await native.Run("--option",key);
            var afterIdentity=await native.Run("--get-id");
            // When the ID changes during the run, the observed options are left out of the result.
            if(afterIdentity!=expectedId)return new("failed","identity-mismatch",[]);
            // An empty request reports "observed". Otherwise any difference on read-back reports
            // "readback-mismatch".
            return desired.Any(kv=>observed[kv.Key]!=kv.Value)?new("failed","readback-mismatch",observed):new(desired.Count==0?"observed":"applied","",observed);
        }
        catch(Exception){return new("failed","native-failed",[]);} 
    }
}
