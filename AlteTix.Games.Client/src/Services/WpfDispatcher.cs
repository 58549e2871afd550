using System.Windows;
using AlteTix.Games.Client.Core.Installs;

namespace AlteTix.Games.Client.Services;

/// <summary>Runs Core's UI work on the application's dispatcher.</summary>
public sealed class WpfDispatcher : IUiDispatcher
{
    public void Post(Action action) => Application.Current.Dispatcher.BeginInvoke(action);
}
