namespace BelbeRex.Services;

/// <summary>产品版本。</summary>
public enum Edition { Free, Trial, Pro }
