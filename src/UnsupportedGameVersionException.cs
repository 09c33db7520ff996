/*
 * Carries the installed and supported game version strings both as fields and inside the message,
 * so handlers can use either.
 */
using System;

internal sealed class UnsupportedGameVersionException : Exception
{
    public readonly string InstalledVersion;
    public readonly string SupportedVersion;

    public UnsupportedGameVersionException(string installed, string supported)
        : base("Версія гри " + installed + " не підтримується цим модпаком. Підтримується: " + supported)
    {
        InstalledVersion = installed;
        SupportedVersion = supported;
    }
}
