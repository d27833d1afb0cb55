# Health check run on Windows Tentacle targets (HealthCheckScriptUtils reads it as an embedded resource;
# TentacleHealthCheckScriptLoader fills in the {{...}} placeholders). It reports whether the bundled
# Calamari version is present, then runs the machine policy's custom health check script.

function Convert-ToServiceMessageValue([string]$value)
{
	$valueBytes = [System.Text.Encoding]::UTF8.GetBytes($value)
	return [Convert]::ToBase64String($valueBytes)
}

function Get-OctopusVariable([string]$name)
{
	switch (Convert-ToServiceMessageValue $name)
	{
{{VariableDeclarations}}
		default { $null }
	}
}

function Set-OctopusVariable([string]$name, [string]$value)
{
	$name = Convert-ToServiceMessageValue $name
	$value = Convert-ToServiceMessageValue $value
	Write-Host "##octopus[setVariable name='$($name)' value='$($value)']"
}

function Fail-HealthCheck([string]$message)
{
	throw $message
}

$sha1SupportThreshold = "{{Sha1SupportThreshold}}"
if ($sha1SupportThreshold -ne "")
{
	Write-Host "SHA1 support level reported by the server: $sha1SupportThreshold"
}

$calamariVersion = "{{CalamariVersion}}"
$calamariPlatform = "{{CalamariPlatform}}"
$tentacleHome = $env:TentacleHome
$calamariLocation = if ($tentacleHome) { Join-Path $tentacleHome "Tools\Calamari.$calamariPlatform\$calamariVersion" } else { $null }
if ($calamariLocation -and (Test-Path $calamariLocation))
{
	Write-Host "Calamari $calamariVersion is present"
	Set-OctopusVariable "Octopus.HasLatestCalamariVersion" "True"
}
else
{
	Write-Host "Calamari $calamariVersion is not present"
	Set-OctopusVariable "Octopus.HasLatestCalamariVersion" "False"
}

{{MachinePolicyCustomScript}}
