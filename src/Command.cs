/*
 * Wraps a parameterless delegate as an ICommand that can always execute and ignores its parameter.
 */
using System;
using System.Windows.Input;

namespace Platzhirsch.Win;

/// <summary>Menu and button bindings need an <see cref="ICommand"/>; this one just runs a delegate.</summary>
public sealed class Command(Action run) : ICommand
{
    /// <summary>
    /// CanExecute never changes, so subscribers are dropped.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => run();
}
