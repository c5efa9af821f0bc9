// Stand-in for UnityEngine.Events and TextMeshPro's text component.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Only listeners added in code run here; Unity also invokes those set in the Inspector.
    /// </summary>
    public class UnityEvent
    {
        UnityAction listeners;
        public void AddListener(UnityAction call) => listeners += call;
        public void RemoveListener(UnityAction call) => listeners -= call;
        public void Invoke() => listeners?.Invoke();
    }

    public class UnityEvent<T0>
    {
        UnityAction<T0> listeners;
        public void AddListener(UnityAction<T0> call) => listeners += call;
        public void RemoveListener(UnityAction<T0> call) => listeners -= call;
        public void Invoke(T0 arg0) => listeners?.Invoke(arg0);
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        string value = "";
        public string text { get => value; set => this.value = value ?? ""; }
    }
}
