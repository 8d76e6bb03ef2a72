// Compile-time stand-in of the WinRT stream types and the AsStreamForRead extension the project calls.
using System;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable
    {
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream)
        {
            throw new PlatformNotSupportedException("Windows Runtime streams are not available.");
        }
    }
}
