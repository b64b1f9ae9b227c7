/*
 * Builds the text of a PowerShell script that replaces the files of one launcher folder with those
 * of an unpacked update, verifying each step with SHA-256 and undoing activation on failure. The
 * C# side only substitutes quoted values and embeds the WindowsPathSafety source, which the script
 * compiles with Add-Type and calls from its Safe check. The script works in phases: it validates
 * every path, signals readiness, waits for the old launcher to exit, backs up and journals,
 * activates, then optionally starts the new launcher and waits for its health file.
 */
using System;
using System.IO;
using System.Reflection;

namespace SelveRo.Services;

public static class LauncherSwap {
    /// <summary>
    /// source is the unpacked update and destination the installed folder. A parentPid above 0
    /// makes the script wait up to 90 seconds for that process to exit, and any SelveRo process
    /// running from destination aborts the update. failAt is a zero-based journal index at which
    /// activation throws, so -1 never triggers it. readyPath receives 'ready' once every path
    /// passes Safe (inside its base, under 260 characters, CheckAncestry), or readyPath plus .error
    /// on earlier failure. The old launcher is reopened only if readyPath was written, the parent
    /// is gone and activation never began or rollback finished.
    /// </summary>
    public static string Script(string source, string destination, string log, int parentPid, bool launch = true, int failAt = -1, string? readyPath = null) {
        // Without the embedded WindowsPathSafety source, the script could not define the type its
        // Safe function calls, so generation stops here.
        using var shared = typeof(WindowsPathSafety).Assembly.GetManifestResourceStream("SelveRo.WindowsPathSafety.cs") ?? throw new IOException("The updater path policy is missing from this launcher build.");
        using var reader = new StreamReader(shared);
        // The source text is pasted into a single-quoted here-string, where PowerShell expands
        // neither $ nor quotes.
        var safety = reader.ReadToEnd();
        // After preflight, each existing target is backed up and hash-checked, and recovery.json
        // records old and new hashes. Each file is then staged as .update-new, swapped in with
        // File.Replace (old copy kept as .swap-old) or moved, and rehashed. When launch is set,
        // the new exe gets --update-health with the Base64 UTF-8 health-file path; if that file
        // does not appear within 45 seconds, the process is killed. After a failure during
        // activation, files already matching their old hash are left alone, others are restored,
        // new files are deleted and rolled-back is written. The script then exits 1.
        return @"$ErrorActionPreference = 'Stop'
$Source = " + Ps(Path.GetFullPath(source).TrimEnd('\\', '/')) + @"
$Dest = " + Ps(Path.GetFullPath(destination).TrimEnd('\\', '/')) + @"
$LogFile = " + Ps(log) + @"
$ParentPid = " + parentPid + @"
$Launch = " + (launch ? "$true" : "$false") + @"
$FailAt = " + failAt + @"
$ReadyPath = " + Ps(readyPath ?? "") + @"
function Hash([string]$path) {
    $stream = [IO.File]::OpenRead($path)
    $sha = [Security.Cryptography.SHA256]::Create()
    try { return [BitConverter]::ToString($sha.ComputeHash($stream)).Replace('-','') }
    finally { $sha.Dispose(); $stream.Dispose() }
}
function Record($text) { try { Add-Content -LiteralPath $LogFile -Value ((Get-Date).ToString('o') + ' ' + $text) } catch { } }
function Safe($root, $relative) {
    $base = [IO.Path]::GetFullPath($root).TrimEnd('\','/')
    $path = [IO.Path]::GetFullPath((Join-Path $base $relative))
    if (-not $path.StartsWith($base + '\',[StringComparison]::OrdinalIgnoreCase)) { throw 'Unsafe updater destination.' }
    if ($path.Length -ge 260) { throw 'This launcher folder is too deeply nested for the Windows updater. Move the entire launcher folder, including local-data, to a shorter location on your Windows drive and retry. Your game files have not changed.' }
    [SelveRo.Services.WindowsPathSafety]::CheckAncestry($path)
    return $path
}
$Backup = ''
$journal = @()
$activationStarted = $false
try {
    Add-Type -TypeDefinition @'
" + safety + @"
'@
    [SelveRo.Services.WindowsPathSafety]::CheckAncestry($Source)
    if (-not [IO.File]::Exists((Join-Path $Source 'SelveRo.exe'))) { throw 'The downloaded launcher update is missing its executable. Retry the launcher update.' }
    if (-not [IO.Directory]::Exists($Dest)) { throw 'The original launcher folder is no longer available.' }
    $Backup = Safe $Dest ('local-data\launcher-backups\' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '-' + [guid]::NewGuid().ToString('N'))
    $files = @(Get-ChildItem -LiteralPath $Source -File -Recurse | Sort-Object FullName)
    foreach ($file in $files) {
        $relative = $file.FullName.Substring($Source.Length).TrimStart('\','/')
        if ($relative -match '^(local-data[\\/]|settings\.json$)') { throw 'Personal files in launcher update.' }
        $null = Safe $Dest ($relative + '.rollback-new')
        $null = Safe $Backup ($relative + '.failed-new')
    }
    if ($ReadyPath) { [IO.File]::WriteAllText($ReadyPath, 'ready') }
    if ($ParentPid -gt 0) {
        $deadline = (Get-Date).AddSeconds(90)
        while ((Get-Process -Id $ParentPid -ErrorAction SilentlyContinue) -and ((Get-Date) -lt $deadline)) { Start-Sleep -Milliseconds 250 }
        if (Get-Process -Id $ParentPid -ErrorAction SilentlyContinue) { throw 'Close the previous launcher and retry the update.' }
    }
    foreach ($process in @(Get-Process SelveRo -ErrorAction SilentlyContinue)) {
        $path = $process.Path
        if ($path -and [string]::Equals([IO.Path]::GetDirectoryName($path),$Dest,[StringComparison]::OrdinalIgnoreCase)) {
            throw 'Another launcher in this folder is open. Close it before retrying.'
        }
    }
    foreach ($file in $files) {
        $relative = $file.FullName.Substring($Source.Length).TrimStart('\','/')
        if ($relative -match '^(local-data[\\/]|settings\.json$)') { throw 'Personal files in launcher update.' }
        $target = Safe $Dest $relative
        $backupFile = Safe $Backup $relative
        if (Test-Path -LiteralPath $target -PathType Container) { throw 'A directory conflicts with an update file.' }
        $existed = Test-Path -LiteralPath $target -PathType Leaf
        if ($existed) {
            $null = New-Item -ItemType Directory -Force -Path ([IO.Path]::GetDirectoryName($backupFile))
            Copy-Item -LiteralPath $target -Destination $backupFile
            if ((Hash $target) -ne (Hash $backupFile)) { throw 'Launcher backup verification failed.' }
        }
        $oldHash = if ($existed) { (Hash $backupFile) } else { '' }
        $journal += [pscustomobject]@{Path=$relative;Existed=$existed;OldHash=$oldHash;Hash=(Hash $file.FullName)}
    }
    $null = New-Item -ItemType Directory -Force -Path $Backup
    $journal | ConvertTo-Json -Depth 3 | Set-Content -LiteralPath (Join-Path $Backup 'recovery.json') -Encoding UTF8
    $activationStarted = $true
    $index = 0
    foreach ($entry in $journal) {
        if ($index -eq $FailAt) { throw 'Synthetic activation failure for isolated test.' }
        $index++
        $target = Safe $Dest $entry.Path
        $null = New-Item -ItemType Directory -Force -Path ([IO.Path]::GetDirectoryName($target))
        $temp = $target + '.update-new'
        $null = Safe $Dest ($entry.Path + '.update-new')
        Copy-Item -LiteralPath (Safe $Source $entry.Path) -Destination $temp -Force
        if (Test-Path -LiteralPath $target) { [IO.File]::Replace($temp,$target,(Safe $Backup ($entry.Path + '.swap-old'))) }
        else { [IO.File]::Move($temp,$target) }
        if ((Hash $target) -ne $entry.Hash) { throw 'Launcher update verification failed.' }
    }
    $health = Join-Path $Backup 'startup-ok'
    if ($Launch) {
        $token = [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes($health))
        $newProcess = Start-Process -FilePath (Join-Path $Dest 'SelveRo.exe') -WorkingDirectory $Dest -ArgumentList @('--update-health', $token) -WindowStyle Hidden -PassThru
        $deadline = (Get-Date).AddSeconds(45)
        while (-not (Test-Path -LiteralPath $health) -and (Get-Date) -lt $deadline) { Start-Sleep -Milliseconds 250 }
        if (-not (Test-Path -LiteralPath $health)) {
            if (-not $newProcess.HasExited) { Stop-Process -Id $newProcess.Id -Force; $null = $newProcess.WaitForExit(5000) }
            throw 'The updated launcher did not report a successful startup. Backup retained for recovery.'
        }
    }
    Set-Content -LiteralPath (Join-Path $Backup 'committed') -Value 'verified'
    Record 'Launcher update completed; backup retained.'
} catch {
    Record ('Update failed: ' + $_.Exception.Message)
    $canReopen = -not $activationStarted
    if ($ReadyPath -and -not (Test-Path -LiteralPath $ReadyPath)) {
        try { [IO.File]::WriteAllText(($ReadyPath + '.error'), $_.Exception.Message) } catch { }
    }
    if ($activationStarted) {
        try {
            foreach ($entry in $journal) {
                $target = Safe $Dest $entry.Path
                if ($entry.Existed) {
                    if ((Test-Path -LiteralPath $target -PathType Leaf) -and (Hash $target) -eq $entry.OldHash) { continue }
                    $temp = $target + '.rollback-new'
                    $null = Safe $Dest ($entry.Path + '.rollback-new')
                    Copy-Item -LiteralPath (Safe $Backup $entry.Path) -Destination $temp -Force
                    if (Test-Path -LiteralPath $target) { [IO.File]::Replace($temp,$target,(Safe $Backup ($entry.Path + '.failed-new'))) }
                    else { [IO.File]::Move($temp,$target) }
                } elseif (Test-Path -LiteralPath $target -PathType Leaf) { Remove-Item -LiteralPath $target -Force }
            }
            Set-Content -LiteralPath (Join-Path $Backup 'rolled-back') -Value 'restored'
            Record 'Previous launcher restored. User settings retained.'
            $canReopen = $true
        } catch { Record ('Automatic recovery could not finish; keep backup at ' + $Backup) }
    }
    # A backup or copy can fail after the original launcher has exited. Reopen
    # it even if activation never began; the saved attempt prevents a retry loop.
    if ($Launch -and $canReopen -and (-not $ReadyPath -or (Test-Path -LiteralPath $ReadyPath)) -and ($ParentPid -eq 0 -or -not (Get-Process -Id $ParentPid -ErrorAction SilentlyContinue))) {
        try {
            $alreadyOpen = @(Get-Process SelveRo -ErrorAction SilentlyContinue | Where-Object { $_.Path -and [string]::Equals([IO.Path]::GetDirectoryName($_.Path),$Dest,[StringComparison]::OrdinalIgnoreCase) }).Count -gt 0
            if (-not $alreadyOpen) { Start-Process -FilePath (Join-Path $Dest 'SelveRo.exe') -WorkingDirectory $Dest -WindowStyle Hidden }
        }
        catch { Record 'The previous launcher could not be reopened. Open it manually to retry.' }
    }
    exit 1
}";
    }
    /// <summary>
    /// Wraps a value as a PowerShell single-quoted literal and doubles embedded quotes, so it's
    /// becomes 'it''s' and no $ or backtick is expanded.
    /// </summary>
    internal static string Ps(string value) => "'" + value.Replace("'", "''") + "'";
}
