# Prints ALREADY_INSTALLED and APPID=<the app's id for shell:AppsFolder> when the Ponte package is installed for this user.
param([string]$Stage)
$ErrorActionPreference = 'Stop'; [Console]::OutputEncoding = [Text.Encoding]::UTF8; trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
$package = Get-AppxPackage -Name Ponte | Select-Object -First 1
if ($package) { 'ALREADY_INSTALLED'; 'APPID=' + $package.PackageFamilyName + '!' + (Get-AppxPackageManifest $package).Package.Applications.Application.Id }
