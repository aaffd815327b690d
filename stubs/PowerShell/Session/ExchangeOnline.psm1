# Stand-in for the Exchange Online remote-session commands (imported by the StandInHost Import-PSSession) over the tenant file in $env:STANDIN_TENANT.
# Helpers return a hashtable of Write-Error arguments on failure, so the public command writes the error under its own name.

function ReadTenant {
    try { Get-Content -Raw -LiteralPath $env:STANDIN_TENANT -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop }
    catch { @{ Message = "Stand-in tenant file (STANDIN_TENANT='$env:STANDIN_TENANT') can't be read: $($_.Exception.Message)"; Category = 'ReadError'; ErrorId = 'TenantUnreadable' } }
}

function NotFound([string] $Identity) {
    @{ Message = "The operation couldn't be performed because object '$Identity' couldn't be found."; Category = 'ObjectNotFound'
       ErrorId = 'ManagementObjectNotFoundException'; TargetObject = $Identity }
}

function FindUser($Tenant, [string] $Identity) {
    $Tenant.Users | Where-Object { $_.UserPrincipalName -eq $Identity -or $_.SignInName -eq $Identity } | Select-Object -First 1
}

# ResultSize: a count or 'Unlimited' (any case); gives the count to keep.
function ResultLimit($ResultSize) {
    $n = 0
    if ($null -eq $ResultSize -or "$ResultSize" -eq 'unlimited') { [int]::MaxValue }
    elseif ([int]::TryParse("$ResultSize", [ref]$n) -and $n -ge 0) { $n }
    else { @{ Message = "Cannot process argument transformation on parameter 'ResultSize'. The value '$ResultSize' is not a number or 'Unlimited'."
              Category = 'InvalidArgument'; ErrorId = 'ParameterArgumentTransformationError' } }
}

function Get-UMMailbox {
    [CmdletBinding()]
    param([Parameter(Position = 0)] [string] $Identity, [object] $ResultSize)
    $tenant = ReadTenant
    if ($tenant -is [hashtable]) { Write-Error @tenant; return }
    if ($PSBoundParameters.ContainsKey('Identity')) {
        $users = @(FindUser $tenant $Identity | Where-Object UM)
        if (-not $users) { $e = NotFound $Identity; Write-Error @e; return }
    } else {
        $limit = ResultLimit $ResultSize
        if ($limit -is [hashtable]) { Write-Error @limit; return }
        $users = @($tenant.Users | Where-Object UM | Select-Object -First $limit)
    }
    foreach ($u in $users) {
        [pscustomobject]@{ DisplayName = $u.DisplayName; PhoneNumber = $u.UM.PhoneNumber; OperatorNumber = $u.UM.OperatorNumber
                           PrimarySmtpAddress = $u.UserPrincipalName; UMEnabled = $true }
    }
}

function Get-Contact {
    [CmdletBinding()]
    param([object] $ResultSize)
    $tenant = ReadTenant
    if ($tenant -is [hashtable]) { Write-Error @tenant; return }
    $limit = ResultLimit $ResultSize
    if ($limit -is [hashtable]) { Write-Error @limit; return }
    foreach ($c in @($tenant.Contacts | Select-Object -First $limit)) {
        [pscustomobject]@{ City = $c.City; Company = $c.Company; CountryOrRegion = $c.CountryOrRegion; Department = $c.Department
            DisplayName = $c.DisplayName; Fax = $c.Fax; FirstName = $c.FirstName; HomePhone = $c.HomePhone; LastName = $c.LastName
            Manager = $c.Manager; MobileNumber = $c.MobileNumber; Office = $c.Office; Phone = $c.Phone; PostalCode = $c.PostalCode
            RecipientType = 'MailContact'; StateOrProvince = $c.StateOrProvince; StreetAddress = $c.StreetAddress; Title = $c.Title
            WebPage = $c.WebPage; WindowsEmailAddress = $c.WindowsEmailAddress }
    }
}

function Get-UMCallAnsweringRule {
    [CmdletBinding()]
    param([string] $Mailbox)
    $tenant = ReadTenant
    if ($tenant -is [hashtable]) { Write-Error @tenant; return }
    $u = FindUser $tenant $Mailbox
    if (-not $u.UM) { $e = NotFound $Mailbox; Write-Error @e; return }
    foreach ($r in $u.UM.CallAnsweringRules) {
        # CallerIds, ExtensionsDialed and KeyMappings stay whole, as the arrays/objects ConvertFrom-Json gives.
        [pscustomobject]@{ Identity = "$($u.UserPrincipalName)\$($r.Name)"; Mailbox = $u.UserPrincipalName; Name = $r.Name
            Priority = [int]$r.Priority; Enabled = [bool]$r.Enabled; CallersCanInterruptGreeting = [bool]$r.CallersCanInterruptGreeting
            CheckAutomaticReplies = [bool]$r.CheckAutomaticReplies; CallerIds = $r.CallerIds; ExtensionsDialed = $r.ExtensionsDialed
            KeyMappings = $r.KeyMappings }
    }
}

function Enable-OrganizationCustomization {
    [CmdletBinding()]
    param()
}

function New-ManagementRoleAssignment {
    [CmdletBinding()]
    param([string] $Name, [string] $Role, [string] $User)
    $tenant = ReadTenant
    if ($tenant -is [hashtable]) { Write-Error @tenant; return }
    # The admin signs in as a tenant user, so it counts as one here too.
    if (-not (FindUser $tenant $User) -and $User -ne $tenant.Admin.UserName) { $e = NotFound $User; Write-Error @e; return }
    [pscustomobject]@{ Name = $Name; Role = $Role; RoleAssigneeName = $User; User = $User; RoleAssigneeType = 'User'; Enabled = $true }
}

Export-ModuleMember -Function Get-UMMailbox, Get-Contact, Get-UMCallAnsweringRule, Enable-OrganizationCustomization, New-ManagementRoleAssignment
