using UnityEngine;

namespace Qualee
{
    /// <summary>
    /// Sits on a question's title: which question it shows, and since when.
    /// </summary>
    public class Question : MonoBehaviour
    {
        public int Id;
        public string DatetimeDisplayed;
    }
}
