/*
 * Reads and stores document bytes keyed by an integer id.
 */
namespace WSDDProtocolHandler
{
  public interface IDirectDocStore
  {
    byte[] VratDocStore(int id);
    void UlozDocStore(int id, byte[] doc);
	}
}
