/*
 * Kinds of stored values, each pinned to an explicit integer code.
 */
namespace PririVik.Renletia {
	public enum RenletiaDataTypes {
		Integer = 0,
		Text = 1,
		Blob = 2,
		Double = 3,
		Boolean = 4,
		DateTime = 5,
		Reference = 6,
		ListOfReferences = 7
	}
}
