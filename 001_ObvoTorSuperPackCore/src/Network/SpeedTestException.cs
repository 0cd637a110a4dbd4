/*
 * The exception for speed-test failures, which can wrap the underlying cause.
 */
using System;

namespace ObvoTor.SuperPack.Core.Network;

public sealed class SpeedTestException : Exception
{
    public SpeedTestException(string message, Exception? inner = null) : base(message, inner) { }
}
