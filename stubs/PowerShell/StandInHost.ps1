# Stand-in host for the System.Management.Automation stand-in: one pwsh child is one runspace.
# It reads one JSON array of scripts a line from standard input, runs them as one pipeline
# (script1 | script2 | ...) in its own runspace's global scope, with the StandInHost module's
# commands standing before the built-ins, and answers one JSON line with the output objects
# and the error messages. It ends when its standard input ends.
$runspace = [runspacefactory]::CreateRunspace()
$runspace.Open()
$ps = [powershell]::Create()
$ps.Runspace = $runspace
[void]$ps.AddScript('Import-Module StandInHost').Invoke()

# Strings, numbers, booleans and nulls go as such; a nested object goes as its CliXml.
function ConvertTo-WireValue($value) {
    if ($null -eq $value) { return $null }
    $base = $value.PSObject.BaseObject
    if ($base -is [string] -or $base -is [bool] -or $base -is [decimal] -or $base.GetType().IsPrimitive) { return $base }
    @{ CliXml = [System.Management.Automation.PSSerializer]::Serialize($value) }
}

while ($null -ne ($line = [Console]::In.ReadLine())) {
    $ps.Commands.Clear()
    $ps.Streams.ClearStreams()
    foreach ($script in (ConvertFrom-Json $line -NoEnumerate)) { [void]$ps.AddScript($script) }
    $errors = @()
    try { $output = @($ps.Invoke()) } catch { $output = @(); $errors += $_.Exception.Message }
    $items = @(foreach ($o in $output) {
        if ($null -eq $o) { $null; continue }
        @{ Text = "$o"; Properties = @(foreach ($p in $o.PSObject.Properties) {
            $value = $null
            try { $value = $p.Value } catch { }
            @{ Name = $p.Name; Value = ConvertTo-WireValue $value }
        }) }
    })
    $errors = @($ps.Streams.Error | ForEach-Object { $_.ToString() }) + $errors
    $reply = @{ Output = $items; Errors = $errors; HadErrors = ($ps.HadErrors -or $errors.Count -gt 0) }
    [Console]::Out.WriteLine((ConvertTo-Json $reply -Depth 6 -Compress -EscapeHandling EscapeNonAscii))
    [Console]::Out.Flush()
}
$runspace.Close()
