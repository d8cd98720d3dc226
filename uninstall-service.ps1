# Stops and removes the Windows service "BackupManager". Run as administrator.
$ErrorActionPreference = "Stop"

$service = Get-Service -Name "BackupManager" -ErrorAction SilentlyContinue
if ($null -eq $service) { Write-Host "The BackupManager service is not installed."; return }
if ($service.Status -ne "Stopped") { Stop-Service -Name "BackupManager" -Force }
sc.exe delete BackupManager
if ($LASTEXITCODE -ne 0) { throw "sc.exe delete failed" }
