/*
 * Holds the network protocol version as a single shared constant.
 */
using System;
using System.IO.Compression;

namespace Fia;

public static class Protocol
{
	public const int Version=21;
}
