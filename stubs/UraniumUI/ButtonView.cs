// Stand-in for UraniumUI: ButtonView, written from the callers in this repository; not the library's code.
using System.Windows.Input;

namespace UraniumUI.Material.Controls;

/// <summary>
/// A Border that runs PressedCommand when it is tapped.
/// </summary>
public class ButtonView : Border
{
    public static readonly BindableProperty PressedCommandProperty = BindableProperty.Create("PressedCommand", typeof(ICommand), typeof(ButtonView));

    public ButtonView()
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += (s, e) =>
        {
            if (GetValue(PressedCommandProperty) is ICommand command && command.CanExecute(null))
                command.Execute(null);
        };
        GestureRecognizers.Add(tap);
    }
}
