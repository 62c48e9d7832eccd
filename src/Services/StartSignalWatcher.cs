namespace Housing.Services;

/// <summary>
/// Entry point that MainWindow uses for the equipment start button; the waiting itself is done by
/// Ni6501StartSignalWatcher.
/// </summary>
public static class StartSignalWatcher
{
    public static string Describe(StartSignalSettings settings)
    {
        var level = settings.ActiveHigh ? "High" : "Low";
        var timeout = settings.TimeoutMilliseconds <= 0 ? "제한 없음" : $"{settings.TimeoutMilliseconds}ms";
        return $"NI-6501 채널={settings.PhysicalChannel}, 시작 레벨={level}, 제한={timeout}";
    }

    public static Task WaitForStartAsync(StartSignalSettings settings)
    {
        return new Ni6501StartSignalWatcher(settings).WaitForStartAsync();
    }
}
