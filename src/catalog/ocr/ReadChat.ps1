# Reads the chat crop with Windows OCR (Windows.Media.Ocr) and writes its lines as a JSON string
# array to OutputPath, exit 0. On failure the error text goes to OutputPath, exit 1 (ChatOcr.Read).
# Saved with a BOM so Windows PowerShell 5.1 reads the Chinese messages as UTF-8.
param(
    [Parameter(Mandatory = $true)][string]$InputPath,
    [Parameter(Mandatory = $true)][string]$OutputPath
)
$ErrorActionPreference = 'Stop'
try {
    Add-Type -AssemblyName System.Runtime.WindowsRuntime
    $null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
    $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics, ContentType = WindowsRuntime]
    $null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
    $null = [Windows.Globalization.Language, Windows.Globalization, ContentType = WindowsRuntime]
    # WinRT operations are awaited through AsTask(IAsyncOperation<T>).
    $asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
        $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1'
    } | Select-Object -First 1
    function Await($operation, [Type]$type) {
        $task = $asTask.MakeGenericMethod($type).Invoke($null, @($operation))
        $task.Wait()
        $task.Result
    }
    $file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync((Resolve-Path -LiteralPath $InputPath).Path)) ([Windows.Storage.StorageFile])
    $stream = Await ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
    $decoder = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
    $bitmap = Await ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
    # The chat is Traditional Chinese; without that language pack the user's languages are used.
    $language = New-Object Windows.Globalization.Language 'zh-Hant-TW'
    if ([Windows.Media.Ocr.OcrEngine]::IsLanguageSupported($language)) { $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage($language) }
    else { $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages() }
    if ($null -eq $engine) { throw '此電腦未安裝 Windows OCR 可用的語言' }
    $result = Await ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
    $stream.Dispose()
    # Lines top to bottom; -InputObject keeps an empty or one-line result an array.
    $lines = @($result.Lines | ForEach-Object { $_.Text })
    [System.IO.File]::WriteAllText($OutputPath, (ConvertTo-Json -InputObject $lines -Compress), [System.Text.Encoding]::UTF8)
    exit 0
}
catch {
    [System.IO.File]::WriteAllText($OutputPath, $_.Exception.Message, [System.Text.Encoding]::UTF8)
    exit 1
}
