# Stand-in for the Windows machine, which this Linux host lacks: the Windows-only commands that scan.ps1
# and the repair tools call, answering from a machine description, the JSON file named by the environment
# variable WORKBENCH_MACHINE, else stubs/machine.json. PowerShell's module auto-loading brings it in.

function Get-MachinePart([string]$Part) {
    if ($null -eq $script:machine) {
        $file = $env:WORKBENCH_MACHINE
        if (-not $file) { $file = Join-Path $PSScriptRoot '../../../../machine.json' }
        $script:machine = Get-Content -LiteralPath $file -Raw | ConvertFrom-Json
    }
    $value = $script:machine.$Part
    if ($null -eq $value) { throw "$Part is not available on this machine." }
    $value
}

function Get-CimInstance { [CmdletBinding()] param([Parameter(Mandatory = $true)][string]$ClassName) Get-MachinePart $ClassName }

function Get-PhysicalDisk { [CmdletBinding()] param() Get-MachinePart 'PhysicalDisk' }

function Get-WinEvent {
    [CmdletBinding()] param([Parameter(Mandatory = $true)][hashtable]$FilterHashtable)
    $f = $FilterHashtable
    $log = (Get-MachinePart 'EventLog').($f.LogName)
    if ($null -eq $log) { throw "There is not an event log on the localhost computer that matches `"$($f.LogName)`"." }
    $found = @($log | Where-Object { (-not $f.Id -or $f.Id -contains $_.Id) -and (-not $f.StartTime -or [datetime]$_.TimeCreated -ge $f.StartTime) } |
        ForEach-Object { [pscustomobject]@{ Id = $_.Id; ProviderName = $_.ProviderName; TimeCreated = [datetime]$_.TimeCreated } })
    if ($found.Count -eq 0) { Write-Error 'No events were found that match the specified selection criteria.' -ErrorId NoMatchingEventsFound -Category ObjectNotFound }
    $found
}

$script:restarted = @()
function Get-Service {
    [CmdletBinding()] param([string]$Name)
    Get-MachinePart 'Services' | Where-Object { $_.Name -eq $Name } | ForEach-Object {
        $status = $_.Status; if ($script:restarted -contains $_.Name) { $status = 'Running' }
        [pscustomobject]@{ Name = $_.Name; Status = $status } }
}
function Restart-Service {
    [CmdletBinding()] param([string]$Name)
    if (-not (Get-Service -Name $Name)) { throw "Cannot find any service with service name '$Name'." }
    $script:restarted += $Name
}

function Start-MpScan {
    [CmdletBinding()] param([string]$ScanType)
    if (-not (Get-MachinePart 'Defender').AntivirusEnabled) { throw 'Microsoft Defender Antivirus is not enabled on this machine.' }
    $script:scanStart = Get-Date; $script:scanEnd = Get-Date
}
function Get-MpComputerStatus {
    [CmdletBinding()] param()
    [pscustomobject]@{ QuickScanStartTime = $script:scanStart; QuickScanEndTime = $script:scanEnd; AntivirusEnabled = [bool](Get-MachinePart 'Defender').AntivirusEnabled }
}

# The Windows programs that the tools call: each names itself and ends as on success, exit code 0.
function DISM.exe { "Deployment Image Servicing and Management $args"; 'The operation completed successfully.'; $global:LASTEXITCODE = 0 }
function sfc.exe { "System File Checker $args"; 'Windows Resource Protection did not find any integrity violations.'; $global:LASTEXITCODE = 0 }
function ipconfig.exe { "Windows IP Configuration $args"; 'Successfully flushed the DNS Resolver Cache.'; $global:LASTEXITCODE = 0 }
function netsh.exe { "netsh $args"; 'Successfully reset the Winsock Catalog.'; 'You must restart the computer in order to complete the reset.'; $global:LASTEXITCODE = 0 }
