# Read-only scan of this Windows PC. Prints one JSON report on stdout and changes nothing.
# A source that cannot be read makes its check "unknown" and the scan goes on.
$ErrorActionPreference = 'Stop'
$checks = @()
function Add-Check([string]$id, [scriptblock]$read) {
    try { $c = & $read } catch { $c = @{ status = 'unknown'; evidence = 'Unavailable: ' + $_.Exception.Message; data = @{} } }
    $script:checks += [ordered]@{ id = $id; status = $c.status; evidence = $c.evidence; data = $c.data }
}

try {
    $cs = Get-CimInstance -ClassName Win32_ComputerSystem
    $os = Get-CimInstance -ClassName Win32_OperatingSystem
    $system = [ordered]@{ manufacturer = $cs.Manufacturer; model = $cs.Model; os = $os.Caption; version = $os.Version; build = $os.BuildNumber; memoryGB = [math]::Round($cs.TotalPhysicalMemory / 1GB, 1) }
} catch { $system = @{ error = 'Unavailable: ' + $_.Exception.Message } }

Add-Check 'disk-health' {
    $disks = @(Get-PhysicalDisk | ForEach-Object { [ordered]@{ name = $_.FriendlyName; health = [string]$_.HealthStatus; operational = [string]$_.OperationalStatus } })
    if ($disks.Count -eq 0) { throw 'No physical disk was reported.' }
    $health = @($disks | ForEach-Object { $_.health })
    if ($health -contains 'Unhealthy') { $s = 'critical' }
    elseif ($health -contains 'Warning') { $s = 'warning' }
    elseif (@($health | Where-Object { $_ -ne 'Healthy' }).Count -eq 0) { $s = 'ok' }
    else { $s = 'unknown' }
    @{ status = $s; evidence = "$($disks.Count) physical disk(s) report health: " + (($health | Sort-Object -Unique) -join ', ') + '.'; data = [ordered]@{ disks = $disks } }
}

Add-Check 'system-drive-space' {
    $d = Get-CimInstance -ClassName Win32_LogicalDisk | Where-Object { $_.DeviceID -eq $os.SystemDrive }
    if (-not $d -or -not $d.Size) { throw "The system drive $($os.SystemDrive) was not reported." }
    $free = [math]::Round(100 * $d.FreeSpace / $d.Size, 1)
    $s = 'ok'; if ($free -lt 10) { $s = 'warning' }
    @{ status = $s; evidence = "System drive $($d.DeviceID) has $free% free."; data = [ordered]@{ drive = $d.DeviceID; sizeBytes = $d.Size; freeBytes = $d.FreeSpace; freePercent = $free } }
}

Add-Check 'device-errors' {
    $devices = @(Get-CimInstance -ClassName Win32_PnPEntity | Where-Object { $_.ConfigManagerErrorCode -gt 0 } | ForEach-Object { [ordered]@{ name = $_.Name; code = $_.ConfigManagerErrorCode } })
    $s = 'ok'; if ($devices.Count -gt 0) { $s = 'warning' }
    @{ status = $s; evidence = "$($devices.Count) device(s) report a Device Manager error code."; data = [ordered]@{ devices = $devices } }
}

Add-Check 'unexpected-shutdowns' {
    # Kernel-Power 41: restart without a clean shutdown. BugCheck 1001: a blue screen was recorded.
    try { $events = @(Get-WinEvent -FilterHashtable @{ LogName = 'System'; Id = 41, 1001; StartTime = (Get-Date).AddDays(-14) } -ErrorAction Stop) }
    catch { if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') { throw }; $events = @() }
    $power = @($events | Where-Object { $_.Id -eq 41 }).Count
    $bugCheck = @($events | Where-Object { $_.Id -eq 1001 }).Count
    $latest = $null; if ($events.Count -gt 0) { $latest = ($events | Sort-Object TimeCreated -Descending | Select-Object -First 1).TimeCreated.ToString('o') }
    $s = 'ok'; if ($events.Count -gt 0) { $s = 'warning' }
    @{ status = $s; evidence = "$power unexpected shutdown(s) and $bugCheck blue screen(s) in the System log over 14 days."; data = [ordered]@{ kernelPower41 = $power; bugCheck1001 = $bugCheck; latest = $latest } }
}

[ordered]@{ generatedAt = (Get-Date).ToString('o'); system = $system; checks = $checks } | ConvertTo-Json -Depth 6
