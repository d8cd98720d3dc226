# Registers and starts the Windows service "BackupManager" from this checkout: publishes
# 003_BackupManagerService to publish\service, then creates the service for it. Run as administrator.
param([string]$Configuration = "Release")
$ErrorActionPreference = "Stop"

$project = Join-Path $PSScriptRoot "003_BackupManagerService\BackupManager.Service.csproj"
$output = Join-Path $PSScriptRoot "publish\service"
dotnet publish $project -c $Configuration -r win-x64 --self-contained false -o $output
if ($LASTEXITCODE -ne 0) { throw "dotnet publish failed" }

$exe = Join-Path $output "BackupManager.Service.exe"
New-Service -Name "BackupManager" -DisplayName "Backup Manager" -BinaryPathName "`"$exe`"" -StartupType Automatic
Start-Service -Name "BackupManager"
Get-Service -Name "BackupManager"
