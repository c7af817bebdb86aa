# Stand-in for the runtime's setup script that the product's payload carries. It does for real only what the setup
# program checks: it installs the payload's extension folder and writes the runtime registration file.
# Any failing step stops the script, and PowerShell then exits with a non-zero code.
$ErrorActionPreference = 'Stop'
$root = Join-Path ([Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify')) 'DorriRa'
$extension = Join-Path $root 'Extension'
$runtime = Join-Path $root 'Runtime'
"Copying the extension to $extension"
New-Item -ItemType Directory -Force $extension | Out-Null
Copy-Item -Recurse -Force (Join-Path $PSScriptRoot '../extension/*') $extension
"Registering the runtime in $runtime"
New-Item -ItemType Directory -Force $runtime | Out-Null
@{ name = 'com.zalridor.chrome'; path = $extension } | ConvertTo-Json | Set-Content (Join-Path $runtime 'com.zalridor.chrome.runtime.json')
"Runtime registered"
