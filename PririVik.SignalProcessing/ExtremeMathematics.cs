/*
 * Holds one shared static object for callers to lock on.
 */
namespace PririVik.SignalProcessing {
	public static class ExtremeMathematics {
		public readonly static object Lock = new object();
	}
}
