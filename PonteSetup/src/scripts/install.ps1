# Installs the Ponte package staged in the folder -Stage for this user and prints APPID=<the app's id for shell:AppsFolder>.
param([string]$Stage)
$ErrorActionPreference = 'Stop'; [Console]::OutputEncoding = [Text.Encoding]::UTF8; trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
Add-AppxPackage -Path (Get-ChildItem -LiteralPath $Stage -Filter *.msix* | Select-Object -First 1).FullName
$package = Get-AppxPackage -Name Ponte | Select-Object -First 1
'APPID=' + $package.PackageFamilyName + '!' + (Get-AppxPackageManifest $package).Package.Applications.Application.Id
