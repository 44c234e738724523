using MudBlazor;

namespace SeldaTia.Component.Containers
{
    /// <summary>
    /// A popup shown by GoldenLayout inside the dock: the component type with its parameters and
    /// header. The popup's component receives the container as a cascading value to close itself.
    /// </summary>
    public class DialogContainer
    {
        private Action _close;

        public DialogContainer(Type typeData, DialogParameters parameters, string header)
        {
            TypeData = typeData;
            Parameter = parameters ?? new DialogParameters();
            Header = header;
        }

        public string Id { get; } = "popup" + Guid.NewGuid().ToString("N")[..8];
        public string Header { get; }
        public Type TypeData { get; }
        public DialogParameters Parameter { get; }
        public bool Render { get; set; }

        public void SetCloseAction(Action close) => _close = close;

        public void Close() => _close?.Invoke();
    }

    public class DialogContainer<T> : DialogContainer
    {
        public DialogContainer(DialogParameters parameters, string header) : base(typeof(T), parameters, header)
        {
        }
    }
}
