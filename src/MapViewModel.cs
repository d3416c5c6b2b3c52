/*
 * Exposes five integer values, each starting at 1, for data binding. Every setter stores the value
 * and then raises PropertyChanged with its own name, without comparing against the old value, so
 * bound controls are notified on each assignment. Properties can be set in any order, and no
 * ranges are enforced.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CoSApp;

public class MapViewModel : INotifyPropertyChanged
{
    private int _param1 = 1;
    public int Param1
    {
        get => _param1;
        set
        {
            _param1 = value;
            OnPropertyChanged(nameof(Param1));
        }
    }

    private int _param2 = 1;
    public int Param2
    {
        get => _param2;
        set
        {
            _param2 = value;
            OnPropertyChanged(nameof(Param2));
        }
    }

    private int _param3 = 1;
    public int Param3
    {
        get => _param3;
        set
        {
            _param3 = value;
            OnPropertyChanged(nameof(Param3));
        }
    }

    private int _param4 = 1;
    public int Param4
    {
        get => _param4;
        set
        {
            _param4 = value;
            OnPropertyChanged(nameof(Param4));
        }
    }

    private int _Curve = 1;
    public int Curve
    {
        get => _Curve;
        set
        {
            _Curve = value;
            OnPropertyChanged(nameof(Curve));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Setters pass nameof explicitly, so the CallerMemberName default is only used if called
    /// without an argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
