/*
 * Pairs a source and a destination hardware address into a value equal to another only when both
 * addresses match, usable as a dictionary or set key.
 */
using System;
using System.Net.NetworkInformation;

namespace Torrelio.Net.At
{
	internal class NetworkAccessKey
	{
		public NetworkAccessKey(PhysicalAddress source, PhysicalAddress destination)
		{
			Source = source ?? throw new ArgumentNullException(nameof(source));
			Destination = destination ?? throw new ArgumentNullException(nameof(destination));
		}

		public PhysicalAddress Source { get; }

		public PhysicalAddress Destination { get; }

		public override bool Equals(object obj)
		{
			var key = obj as NetworkAccessKey;
			return key != null && Equals(key);
		}

		public bool Equals(NetworkAccessKey key)
		{
			return key != null && Source.Equals(key.Source) && Destination.Equals(key.Destination);
		}

		/// <summary>
		/// XOR gives swapped source and destination the same hash; Equals still tells them apart.
		/// </summary>
		public override int GetHashCode() => Source.GetHashCode() ^ Destination.GetHashCode();
	}
}
