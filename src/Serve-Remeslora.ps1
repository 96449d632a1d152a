# The app's local server (Windows PowerShell 5.1 and PowerShell 7), one request at a time. A taken
# port ends it with an error and a non-zero exit code, so the launcher stops waiting.
$ErrorActionPreference = 'Stop'
Add-Type -Path (Join-Path $PSScriptRoot 'Remeslora.Cryptography.dll')
$types = @{ '.html' = 'text/html'; '.js' = 'text/javascript'; '.svg' = 'image/svg+xml'; '.webmanifest' = 'application/manifest+json' }
$listener = New-Object System.Net.HttpListener
$listener.Prefixes.Add('http://127.0.0.1:47824/')
$listener.Start()
while ($true) {
    $context = $listener.GetContext()
    $response = $context.Response
    try {
        $path = $context.Request.Url.AbsolutePath
        if ($path -eq '/') { $path = '/index.html' }
        $file = Join-Path $PSScriptRoot ('site' + $path)
        $type = $types[[IO.Path]::GetExtension($path)]
        $body = [byte[]]@()
        $response.StatusCode = 404
        $get = $context.Request.HttpMethod -eq 'GET'
        if ($get -and $path -eq '/_remeslora_health') {
            $response.StatusCode = 200
            $body = [Text.Encoding]::UTF8.GetBytes('remeslora-windows-api-v1')
        }
        elseif ($get -and $path -match '^/[^/\\]+$' -and $type -and (Test-Path -LiteralPath $file -PathType Leaf)) {
            $bytes = [IO.File]::ReadAllBytes($file)
            $tag = '"' + [Remeslora.Cryptography.ContentHash]::Sha256Hex($bytes) + '"'
            $response.ContentType = $type + '; charset=utf-8'
            $response.Headers['ETag'] = $tag
            if ($context.Request.Headers['If-None-Match'] -eq $tag) { $response.StatusCode = 304 }
            else { $response.StatusCode = 200; $body = $bytes }
        }
        $response.ContentLength64 = $body.Length
        $response.OutputStream.Write($body, 0, $body.Length)
        $response.Close()
    }
    # A client that went away must not end the server.
    catch { Write-Warning $_ }
}
