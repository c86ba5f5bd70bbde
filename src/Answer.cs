using UnityEngine;

namespace Qualee
{
    /// <summary>
    /// Sits on an answer's toggle: the answer's id, its question, and whether it was chosen.
    /// </summary>
    public class Answer : MonoBehaviour
    {
        public Question Question;
        public int Id;
        public bool IsSelected;
    }
}
