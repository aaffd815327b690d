# Stand-in for the MSOnline directory module: Connect-MsolService, Get-MsolUser and Get-MsolGroup over the tenant file in $env:STANDIN_TENANT.

$script:Connected = $false
$script:UserFields = 'City', 'Country', 'Department', 'DisplayName', 'Fax', 'FirstName', 'LastName', 'MobilePhone', 'Office',
    'PhoneNumber', 'PostalCode', 'PreferredLanguage', 'State', 'SignInName', 'StreetAddress', 'Title', 'UsageLocation', 'UserPrincipalName'

# The tenant read fresh; or, when $Command is given and not connected or the file can't be read, a hashtable of Write-Error arguments.
function ReadTenant([string] $Command) {
    if ($Command -and -not $script:Connected) {
        return @{ Message = 'You must call the Connect-MsolService cmdlet before calling any other cmdlets.'; Category = 'OperationStopped'
                  ErrorId = "Microsoft.Online.Administration.Automation.MicrosoftOnlineException,Microsoft.Online.Administration.Automation.$Command" }
    }
    try { Get-Content -Raw -LiteralPath $env:STANDIN_TENANT -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop }
    catch { @{ Message = "Stand-in tenant file (STANDIN_TENANT='$env:STANDIN_TENANT') can't be read: $($_.Exception.Message)"; Category = 'ReadError'; ErrorId = 'TenantUnreadable' } }
}

function Connect-MsolService {
    [CmdletBinding()]
    param([pscredential] $Credential)
    $tenant = ReadTenant
    if ($tenant -is [hashtable]) { Write-Error @tenant; return }
    $script:Connected = $Credential -and $Credential.UserName -eq $tenant.Admin.UserName -and
        $Credential.GetNetworkCredential().Password.Equals([string]$tenant.Admin.Password, [StringComparison]::Ordinal)
    if (-not $script:Connected) {
        Write-Error -Message 'Authentication Error: Bad username or password.' -Category OperationStopped `
            -ErrorId 'Microsoft.Online.Administration.Automation.BadCredentialsException,Microsoft.Online.Administration.Automation.ConnectMsolService'
    }
}

function Get-MsolUser {
    [CmdletBinding()]
    param([switch] $All, [int] $MaxResults, [string] $EnabledFilter, [string] $UserPrincipalName)
    $tenant = ReadTenant 'GetUser'
    if ($tenant -is [hashtable]) { Write-Error @tenant; return }
    $users = @($tenant.Users)
    if ($PSBoundParameters.ContainsKey('UserPrincipalName')) {
        $users = @($users | Where-Object UserPrincipalName -eq $UserPrincipalName | Select-Object -First 1)
        if (-not $users) {
            Write-Error -Message "User Not Found.  User: $UserPrincipalName." -Category OperationStopped -TargetObject $UserPrincipalName `
                -ErrorId 'Microsoft.Online.Administration.Automation.UserNotFoundException,Microsoft.Online.Administration.Automation.GetUser'
            return
        }
    } else {
        if ($EnabledFilter -eq 'EnabledOnly') { $users = @($users | Where-Object { -not $_.BlockCredential }) }
        if ($PSBoundParameters.ContainsKey('MaxResults')) { $users = @($users | Select-Object -First $MaxResults) }
    }
    foreach ($u in $users) {
        $o = [ordered]@{}
        foreach ($f in $script:UserFields) { $o[$f] = $u.$f }
        $o.IsLicensed = [bool]$u.IsLicensed
        $o.BlockCredential = [bool]$u.BlockCredential
        [pscustomobject]$o
    }
}

function Get-MsolGroup {
    [CmdletBinding()]
    param([switch] $All)
    $tenant = ReadTenant 'GetGroup'
    if ($tenant -is [hashtable]) { Write-Error @tenant; return }
    foreach ($g in $tenant.Groups) {
        [pscustomobject]@{ EmailAddress = $g.EmailAddress; DisplayName = $g.DisplayName; Description = $g.Description
                           IsSystem = [bool]$g.IsSystem; GroupType = 'DistributionList' }
    }
}

Export-ModuleMember -Function Connect-MsolService, Get-MsolUser, Get-MsolGroup
