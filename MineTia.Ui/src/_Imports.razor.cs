global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Threading.Tasks;
global using System.Threading.Channels;
global using System.Text.Json;
global using Microsoft.AspNetCore.Components;

namespace MineTia.Ui
{
    // Razor component class for _Imports.razor.
    public class _Imports {
        /// <summary>
        /// Empty body; the global usings above apply to every file in this project.
        /// </summary>
        protected void Execute()
        {
        }
    }
}
