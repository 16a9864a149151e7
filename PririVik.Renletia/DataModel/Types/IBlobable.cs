/*
 * Contract for converting an object to a byte array and restoring it.
 */
namespace PririVik.Renletia.DataModel.Types {
	public interface IBlobable {
		byte[] ToBlob();
		void FromBlob(byte[] blobBytes);
	}
}
