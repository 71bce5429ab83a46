/*
 * Declares its own PropertyChanged event using EventHandler<PropertyChangedArgs>; it is a separate
 * type from System.ComponentModel's interface of the same name.
 */
using System;
using System.ComponentModel;

namespace BrisaTec.Ccg {
public interface INotifyPropertyChanged {
  event EventHandler<PropertyChangedArgs> PropertyChanged;
}
}
