# Environment probe for EnvironmentCheck: reads the Secure Boot state and the ACE driver candidates and
# prints them as one JSON object in UTF-8. It only reads: it starts, stops, installs or removes nothing.
# A step that fails records its own flag or error text and the script goes on; it always exits 0.
$ErrorActionPreference = 'Stop'
$result = [ordered]@{ secure = 'unknown'; secureSource = ''; secureError = ''; serviceScanOk = $false; scanError = ''; fileScanOk = $true; drivers = @() }

try {
  $result.secure = if (Confirm-SecureBootUEFI) { 'enabled' } else { 'disabled' }
  $result.secureSource = 'Confirm-SecureBootUEFI'
} catch {
  $firstError = $_.Exception.Message
  try {
    $value = (Get-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\SecureBoot\State' -Name UEFISecureBootEnabled).UEFISecureBootEnabled
    $result.secure = if ($value -eq 1) { 'enabled' } else { 'disabled' }
    $result.secureSource = '注册表 SecureBoot\State'
  } catch {
    $result.secureSource = '无'
    $result.secureError = 'Confirm-SecureBootUEFI：' + $firstError + '；注册表：' + $_.Exception.Message
  }
}

# Service paths come as \??\C:\..., \SystemRoot\... or system32\...; this turns them into file paths.
function Resolve-DriverPath($path) {
  if (-not $path) { return '' }
  $path = $path.Trim('"') -replace '^\\\?\?\\', ''
  if ($path -match '^(?i)\\SystemRoot\\') { return $env:SystemRoot + $path.Substring(11) }
  if ($path -match '^(?i)system32\\') { return Join-Path $env:SystemRoot $path }
  return $path
}

# Recognized only with a valid Authenticode signature from Tencent or the Microsoft Windows Hardware
# Compatibility Publisher, and version info that names ACE / Anti-Cheat Expert.
function Get-Candidate($name, $path, $state, $service) {
  $item = [ordered]@{ name = $name; path = $path; state = $state; service = $service; exists = $false; signature = '未读取'; publisher = ''; recognized = $false; problem = '' }
  try {
    $item.exists = [bool]$path -and (Test-Path -LiteralPath $path -PathType Leaf)
    if ($item.exists) {
      $signature = Get-AuthenticodeSignature -LiteralPath $path
      $item.signature = [string]$signature.Status
      if ($signature.SignerCertificate) { $item.publisher = $signature.SignerCertificate.GetNameInfo('SimpleName', $false) }
      $version = (Get-Item -LiteralPath $path).VersionInfo
      $product = @($version.ProductName, $version.FileDescription, $version.CompanyName) -join ' '
      $item.recognized = $signature.Status -eq 'Valid' -and $item.publisher -match '(?i)Tencent|^Microsoft Windows Hardware Compatibility Publisher$' -and $product -match '(?i)\bACE\b|Anti-?Cheat ?Expert'
    }
  } catch { $item.problem = $_.Exception.Message }
  return $item
}

$drivers = New-Object System.Collections.ArrayList
$seen = @{}
try {
  foreach ($driver in Get-CimInstance -ClassName Win32_SystemDriver) {
    $path = Resolve-DriverPath $driver.PathName
    if ($driver.Name -match '(?i)^ACE[-_]|AntiCheatExpert' -or $path -match '(?i)\\ACE[-_][^\\]*$|\\AntiCheatExpert') {
      [void]$drivers.Add((Get-Candidate $driver.Name $path ([string]$driver.State) $true))
      if ($path) { $seen[$path] = $true }
    }
  }
  $result.serviceScanOk = $true
} catch { $result.scanError = $_.Exception.Message }

# Common install locations: folder, subfolder, file filter, whether to look below it.
$locations = @(@($env:SystemRoot, 'System32\drivers', 'ACE-*.sys', $false), @($env:ProgramFiles, 'AntiCheatExpert', '*.sys', $true), @(${env:ProgramFiles(x86)}, 'AntiCheatExpert', '*.sys', $true))
foreach ($location in $locations) {
  try {
    $folder = Join-Path $location[0] $location[1]
    if (Test-Path -LiteralPath $folder) {
      foreach ($file in Get-ChildItem -LiteralPath $folder -Filter $location[2] -File -Recurse:$location[3]) {
        if (-not $seen[$file.FullName]) { $seen[$file.FullName] = $true; [void]$drivers.Add((Get-Candidate $file.BaseName $file.FullName 'NoService' $false)) }
      }
    }
  } catch { $result.fileScanOk = $false }
}
$result.drivers = @($drivers)

$json = ConvertTo-Json -InputObject $result -Depth 4 -Compress
try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false } catch {}
[Console]::Out.Write($json)
exit 0
