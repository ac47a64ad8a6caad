/*
 * Each Run first limits arguments to the ID read or to option reads and writes that
 * ConfigurationEngine accepts. It then checks the executable's path and the SHA-256 of the exe and
 * its DLL. Only after that does it start the tool with a ten-second limit and return its trimmed
 * output.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace CysaVex;

public sealed class NativeOptions(string path) : INativeOptions
{
    public const string ExeHash="31443BE820DA2C904A445BB90570299AB56E335B2AE1CB3118032CFA8491F67C"; public const string DllHash="C4E0A50624D010BB71DA376D74BCDDA2ABB473C84BE7C35DC15580C9A1601FCE";
    public void Verify()
    {
        string Hash(string file)
        {
            using var s=File.OpenRead(file); return Convert.ToHexString(SHA256.HashData(s));
        }
        var canonical=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),@"ALREVIK Informatica\Acesso Remoto\rustdesk.exe");
        // The path must be fully qualified and must match the Program Files location, ignoring
        // case. The DLL is hashed from the same folder. Convert.ToHexString gives uppercase hex,
        // which matches the constants.
        if(!Path.IsPathFullyQualified(path)||!Path.GetFullPath(path).Equals(canonical,StringComparison.OrdinalIgnoreCase)||Hash(path)!=ExeHash||Hash(Path.Combine(Path.GetDirectoryName(path)!,"librustdesk.dll"))!=DllHash)throw new InvalidOperationException("native-unavailable");
    }
    public async Task<string> Run(params string[] arguments)
    {
        bool readId=arguments.Length==1&&arguments[0]=="--get-id";
        // Two arguments read an option and three set one. The value of a set is checked separately
        // below.
        bool option=arguments.Length is 2 or 3&&arguments[0]=="--option"&&ConfigurationEngine.Keys.Contains(arguments[1]);
        if(!readId&&!option)throw new InvalidOperationException("native-failed");
        if(arguments.Length==3&&!ConfigurationEngine.ValidValue(arguments[1],arguments[2]))throw new InvalidOperationException("native-failed");
        // Verification comes after the argument checks and runs on every call, so the files are
        // hashed again right before each launch.
        Verify();
        var info=new ProcessStartInfo(path){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(path)};
        foreach(var argument in arguments)info.ArgumentList.Add(argument);
        using var process=Process.Start(info)??throw new InvalidOperationException("native-failed");
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var stdout=process.StandardOutput.ReadToEndAsync(timeout.Token);
        var stderr=process.StandardError.ReadToEndAsync(timeout.Token);
        // Output longer than 256 characters after trimming, or error text over 2048, counts as a
        // failure even when the exit code is 0.
        try{await process.WaitForExitAsync(timeout.Token);var output=(await stdout).Trim();var error=await stderr;if(process.ExitCode!=0||output.Length>256||error.Length>2048)throw new InvalidOperationException("native-failed");return output;}
        catch(OperationCanceledException){if(!process.HasExited)process.Kill(true);throw new InvalidOperationException("native-failed");}
    }
}
