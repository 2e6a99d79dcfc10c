/*
 * Rotates the primary display from landscape to portrait through an IDisplayDriver and puts it
 * back afterwards. Enter reads the current mode, tests the rotated one, starts the driver's guard
 * and records the original mode before it applies the change. Restore reapplies that original and
 * only then drops the guard. While the original is recorded, Active is true and further Enter
 * calls change nothing.
 */
using System;

namespace Ponte {
/// <summary>
/// Swaps width and height and turns the orientation one quarter step, wrapping 3 to 0. OwnerStarted
/// is not copied.
/// </summary>
public sealed class DisplayMode { public string Device; public uint Width, Height, Orientation, Frequency, Bits; public long OwnerStarted; public DisplayMode Portrait() { return new DisplayMode{Device=Device,Width=Height,Height=Width,Orientation=(Orientation+1)%4,Frequency=Frequency,Bits=Bits}; } }

public sealed class DisplayRotation
{
    private readonly IDisplayDriver driver;
    private DisplayMode original;
    private IDisposable guard;
    public bool Active { get { return original != null; } }
    public string Status { get; private set; }
    public DisplayRotation(IDisplayDriver driver) { this.driver = driver; Status = "off"; }
    public bool Enter()
    {
        if (Active) { Status = "portrait"; return true; }
        try
        {
            var current = driver.Read(); if (current == null) { Status = "unsupported"; return false; }
            // A display that is already square or taller than wide counts as portrait, so no guard
            // is started.
            if (current.Width <= current.Height) { Status = "portrait"; return true; }
            var target = current.Portrait(); if (!driver.Test(target)) { Status = "unsupported"; return false; }
            guard = driver.Guard(current);
            if (guard == null) throw new InvalidOperationException();
            original = current;
            if (driver.Apply(target)) { Status = "portrait"; return true; }
            // If the rollback also fails, Status keeps the restore-failed value that Restore set.
            if (Restore()) Status = "unsupported"; return false;
        }
        catch { if (original == null) { CloseGuard(); Status = "unsupported"; } else if (Restore()) Status = "unsupported"; return false; }
    }
    public bool Restore()
    {
        if (original == null) { Status = "off"; return true; }
        // A failed apply keeps both the original and the guard, so Active stays true and Restore
        // can be called again.
        try { if (!driver.Apply(original)) { Status = "restore-failed"; return false; } }
        catch { Status = "restore-failed"; return false; }
        original = null; CloseGuard(); Status = "off"; return true;
    }
    private void CloseGuard() { if (guard != null) { try { guard.Dispose(); } catch { } guard = null; } }
}
}
