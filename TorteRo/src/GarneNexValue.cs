/*
 * Holds one value of any type, fixed once at construction.
 */
namespace TorteRo;

internal sealed class GarneNexValue<T> {
  public T Value { get; }

  public GarneNexValue(T value) {
    Value = value;
  }
}
