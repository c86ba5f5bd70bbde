using UnityEngine;

namespace ELDAREN
{
    /// <summary>
    /// Turns T to and from JSON through the engine's JsonUtility. A field that the JSON lacks stays
    /// null.
    /// </summary>
    public class DefaultJsonSerializer<T> : IJsonSerializer<T>
    {
        public T Deserialize(string jsonString)
        {
            return JsonUtility.FromJson<T>(jsonString);
        }

        public string Serialize(T jsonObject)
        {
            return JsonUtility.ToJson(jsonObject);
        }
    }

    /// <summary>
    /// The login answer: a refused login has no token and no company, and both read as null.
    /// </summary>
    public class JsonLoginAnswerSerializer : DefaultJsonSerializer<JsonLoginAnswer>
    {
    }
}
