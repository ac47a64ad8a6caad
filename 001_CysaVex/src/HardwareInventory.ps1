# Hardware inventory collector, embedded in CysaVex as CysaVex.HardwareInventory.ps1.
# HardwareInventory.Sync writes it to disk, runs it with Windows PowerShell and posts the one
# UTF-8 JSON object it prints; schema_version must equal HardwareInventory.SchemaVersion.
$ErrorActionPreference = 'Stop'
$system = Get-CimInstance Win32_ComputerSystem
$bios = Get-CimInstance Win32_BIOS
$report = [ordered]@{
    schema_version = 2
    computer = [ordered]@{
        hostname = $env:COMPUTERNAME
        manufacturer = $system.Manufacturer
        model = $system.Model
        memory_bytes = [int64]$system.TotalPhysicalMemory
    }
    bios = [ordered]@{
        manufacturer = $bios.Manufacturer
        version = $bios.SMBIOSBIOSVersion
        serial_number = $bios.SerialNumber
    }
    processors = @(Get-CimInstance Win32_Processor | ForEach-Object {
        [ordered]@{ name = $_.Name; cores = $_.NumberOfCores; logical_processors = $_.NumberOfLogicalProcessors }
    })
    memory = @(Get-CimInstance Win32_PhysicalMemory | ForEach-Object {
        [ordered]@{ capacity_bytes = [int64]$_.Capacity; speed = $_.Speed }
    })
    disks = @(Get-CimInstance Win32_DiskDrive | ForEach-Object {
        [ordered]@{ model = $_.Model; size_bytes = [int64]$_.Size; serial_number = $_.SerialNumber }
    })
    network_adapters = @(Get-CimInstance Win32_NetworkAdapter -Filter 'PhysicalAdapter = TRUE' | ForEach-Object {
        [ordered]@{ name = $_.Name; mac_address = $_.MACAddress }
    })
}
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
[Console]::Out.Write(($report | ConvertTo-Json -Depth 4 -Compress))
exit 0
