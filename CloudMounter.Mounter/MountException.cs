/*
 * Sealed exception for mount failures; two constructors record an integer status, while the other
 * two leave Status at its default of 0.
 */
using System;

namespace CloudMounter.Mounter;

public sealed class MountException : Exception
{
	public int Status { get; }

	public MountException(int status, string message, Exception inner)
		: base(message, inner)
	{
		Status = status;
	}

	public MountException(int status, string message)
		: base(message)
	{
		Status = status;
	}

	public MountException(string message, Exception inner)
		: base(message, inner)
	{
	}

	public MountException(string message)
		: base(message)
	{
	}
}
