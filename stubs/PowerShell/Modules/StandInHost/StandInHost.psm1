# Stand-in for Windows-only host commands (execution policy, remote PSSessions to Exchange Online); checks sign-ins against the tenant file in $env:STANDIN_TENANT.

$script:Sessions = [System.Collections.Generic.List[object]]::new()
$script:NextId = 1
$script:ExchangeModule = Join-Path $PSScriptRoot '../../Session/ExchangeOnline.psm1'

function Set-ExecutionPolicy {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [string] $ExecutionPolicy, [Parameter(Position = 1)] [string] $Scope, [switch] $Force)
}

function New-PSSession {
    [CmdletBinding()]
    param([string] $ConfigurationName, [Parameter(Position = 0)] [uri] $ConnectionUri, [pscredential] $Credential,
          [string] $Authentication, [switch] $AllowRedirection)
    $computer = if ($ConnectionUri) { $ConnectionUri.Host } else { 'localhost' }
    $tenant = $null
    try { $tenant = Get-Content -Raw -LiteralPath $env:STANDIN_TENANT -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop }
    catch { Write-Error -Message "Stand-in tenant file (STANDIN_TENANT='$env:STANDIN_TENANT') can't be read: $($_.Exception.Message)" -Category ReadError -ErrorId 'TenantUnreadable'; return }
    if (-not $Credential -or $Credential.UserName -ne $tenant.Admin.UserName -or
        -not $Credential.GetNetworkCredential().Password.Equals([string]$tenant.Admin.Password, [StringComparison]::Ordinal)) {
        Write-Error -Message "[$computer] Connecting to remote server $computer failed with the following error message : Access is denied. For more information, see the about_Remote_Troubleshooting Help topic." `
            -Category OpenError -ErrorId 'AccessDenied,PSSessionOpenFailed' -TargetObject $ConnectionUri
        return
    }
    # Re-runs of the same script reuse the open session, so they stay idempotent.
    foreach ($s in $script:Sessions) {
        if ($s.ComputerName -eq $computer -and $s.ConfigurationName -eq $ConfigurationName) { return $s }
    }
    $s = [pscustomobject]@{ Id = $script:NextId; Name = "WinRM$($script:NextId)"; ComputerName = $computer
                            ConfigurationName = $ConfigurationName; State = 'Opened'; Availability = 'Available' }
    $script:NextId++
    $script:Sessions.Add($s)
    $s
}

function Get-PSSession {
    [CmdletBinding()]
    param()
    $script:Sessions.ToArray()
}

function Import-PSSession {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [AllowNull()] [object] $Session, [switch] $AllowClobber)
    if ($null -eq $Session) {
        Write-Error -Message "Cannot bind argument to parameter 'Session' because it is null." -Category InvalidData `
            -ErrorId 'ParameterArgumentValidationErrorNullNotAllowed,Microsoft.PowerShell.Commands.ImportPSSessionCommand'
        return
    }
    if (-not ($script:Sessions | Where-Object Id -eq $Session.Id)) {
        Write-Error -Message "The PSSession '$($Session.Name)' is not open in this runspace. Use New-PSSession to connect." `
            -Category InvalidOperation -ErrorId 'SessionNotOpen' -TargetObject $Session
        return
    }
    Import-Module $script:ExchangeModule -Global -Force
}

function Remove-PSSession {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipeline = $true)] [AllowNull()] [object[]] $Session)
    process {
        if ($null -eq $Session -or $Session -contains $null) {
            Write-Error -Message "Cannot bind argument to parameter 'Session' because it is null." -Category InvalidData `
                -ErrorId 'ParameterArgumentValidationErrorNullNotAllowed,Microsoft.PowerShell.Commands.RemovePSSessionCommand'
            return
        }
        foreach ($s in $Session) {
            foreach ($known in @($script:Sessions | Where-Object Id -eq $s.Id)) {
                [void]$script:Sessions.Remove($known)
                $known.State = 'Closed'; $known.Availability = 'None'
            }
        }
    }
}

Export-ModuleMember -Function Set-ExecutionPolicy, New-PSSession, Get-PSSession, Import-PSSession, Remove-PSSession
