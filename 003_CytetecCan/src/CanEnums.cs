namespace Cytetec.Can;

/// <summary>Direction of a CAN frame relative to the channel.</summary>
public enum CanDirection
{
    /// <summary>
    /// Rx is the default value.
    /// </summary>
    Rx,
    Tx
}

/// <summary>CAN protocol variant of a frame or channel.</summary>
public enum CanProtocol
{
    /// <summary>
    /// ClassicalCan is the default value.
    /// </summary>
    ClassicalCan,
    CanFd
}
