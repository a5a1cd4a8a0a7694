/*
 * Keeps a count of nested foreground entries. Changed fires true only when the count goes from 0
 * to 1, and false only when it goes from 1 to 0.
 */
using System;

namespace Cursormote.Services;

public static class AppVisibility
{
    private static int _foregroundCount;
    public static event Action<bool>? Changed;

    public static bool IsInForeground => _foregroundCount > 0;

    public static void EnterForeground()
    {
        var was = IsInForeground;
        _foregroundCount++;
        if (!was)
            Changed?.Invoke(true);
    }

    public static void LeaveForeground()
    {
        // Extra leaves are ignored, so the count never goes negative.
        if (_foregroundCount <= 0)
            return;
        _foregroundCount--;
        if (!IsInForeground)
            Changed?.Invoke(false);
    }
}
