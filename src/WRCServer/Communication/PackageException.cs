/*
 * Exception type that only carries a message to the base Exception.
 */
using System;

namespace VelroVel.WRC.WRCServer.Communication
{
	public class PackageException : Exception
	{
		public PackageException(string message) : base(message) { }
	}
}
