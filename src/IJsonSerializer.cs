/*
 * Two-way conversion between a T value and its JSON text.
 */
namespace ELDAREN
{
    public interface IJsonSerializer<T>
    {
        T Deserialize(string jsonString);
        string Serialize(T jsonObject);
    }
}
