using System.Runtime.CompilerServices;

namespace Cytetec.Monitor.Models;

/// <summary>One byte in the current frame; changed bytes are highlighted by the view.</summary>
public readonly record struct ByteCell(string Hex, bool IsChanged);
