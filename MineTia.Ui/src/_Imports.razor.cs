global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Threading.Tasks;
global using System.Threading.Channels;
global using System.Text.Json;
global using Microsoft.AspNetCore.Components;
