namespace BelbeRex;

/// <summary>A point on the virtual desktop in physical (device) pixels.</summary>
public readonly record struct ScreenPixelPoint(int X, int Y);
