/*
 * Picks the view for a view model by replacing "ViewModel" with "View" throughout its full type
 * name. For example, TOURISTServiceUI.ViewModels.MainViewModel becomes
 * TOURISTServiceUI.Views.MainView. If no such type is found, a "Not Found" text block is returned
 * instead.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using TOURISTServiceUI.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;


namespace TOURISTServiceUI;


    [RequiresUnreferencedCode("Default implementation of ViewLocator involves reflection which may be trimmed away.", Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
    public class ViewLocator : IDataTemplate
    {
        public Control? Build(object? param)
        {
            if (param is null)
                return null;

            var name = param.GetType().FullName!.Replace("ViewModel", "View");
            // Given only a namespace-qualified name, Type.GetType searches just the calling
            // assembly and the core library.
            var type = System.Type.GetType(name);

            if (type != null)
            {            
				return (Control)Activator.CreateInstance(type)!;
            }
            else
            {
                return new TextBlock { Text = "Not Found: " + name };
            }
        }

        public bool Match(object? data)
        {
            // Only ViewModelBase instances are handed to Build.
            return data is ViewModelBase;
        }

    }
