// Stand-in for the DevExpress MVVM library: BindableBase and the POCO view model factory, with
// only the members that the dash emulator calls.
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Input;

namespace DevExpress.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// Adding or removing a handler does nothing in this stub, so CanExecuteChanged is never
        /// raised; the library's DelegateCommand raises it, for example when RaiseCanExecuteChanged
        /// is called.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}

namespace DevExpress.Mvvm.POCO
{
    public static class ViewModelSource
    {
        /// <summary>
        /// Generates a subclass of T that is created through the constructor the expression names
        /// and has a read-only ICommand property MCommand for each public parameterless void
        /// method M declared on T.
        /// </summary>
        public static Func<T> Factory<T>(Expression<Func<T>> constructorExpression)
        {
            NewExpression newExpression = (NewExpression)constructorExpression.Body;
            Type baseType = typeof(T);
            TypeBuilder type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(baseType.Name + "_POCO"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule(baseType.Name + "_POCO")
                .DefineType(baseType.FullName + "_POCO", TypeAttributes.Public, baseType);

            Type[] parameterTypes = newExpression.Constructor.GetParameters().Select(p => p.ParameterType).ToArray();
            ILGenerator il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, parameterTypes).GetILGenerator();
            for (short i = 0; i <= parameterTypes.Length; i++)
                il.Emit(OpCodes.Ldarg, i);
            il.Emit(OpCodes.Call, newExpression.Constructor);
            il.Emit(OpCodes.Ret);

            // Only public parameterless void methods get commands here, and no CanX method is
            // consulted; the library also makes commands for one-parameter methods and adds change
            // notification to virtual properties, which this stub does not.
            foreach (MethodInfo method in baseType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.ReturnType == typeof(void) && m.GetParameters().Length == 0))
            {
                MethodBuilder getter = type.DefineMethod("get_" + method.Name + "Command",
                    MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, typeof(ICommand), Type.EmptyTypes);
                il = getter.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldftn, method);
                il.Emit(OpCodes.Newobj, typeof(Action).GetConstructor(new[] { typeof(object), typeof(IntPtr) }));
                il.Emit(OpCodes.Newobj, typeof(DelegateCommand).GetConstructor(new[] { typeof(Action) }));
                il.Emit(OpCodes.Ret);
                type.DefineProperty(method.Name + "Command", PropertyAttributes.None, typeof(ICommand), null).SetGetMethod(getter);
            }

            Type pocoType = type.CreateType();
            return Expression.Lambda<Func<T>>(Expression.New(pocoType.GetConstructor(parameterTypes), newExpression.Arguments)).Compile();
        }
    }
}
