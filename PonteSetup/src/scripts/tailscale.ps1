# Accepts the downloaded installer -File only when its Authenticode signature is valid and made by Tailscale Inc.
param([string]$File)
$ErrorActionPreference = 'Stop'; [Console]::OutputEncoding = [Text.Encoding]::UTF8; trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
$signature = Get-AuthenticodeSignature -LiteralPath $File
if ($signature.Status -ne 'Valid' -or $signature.SignerCertificate.GetNameInfo('SimpleName', $false) -ne 'Tailscale Inc.') { throw 'O instalador baixado não tem uma assinatura válida da Tailscale Inc.' }
