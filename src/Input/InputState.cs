using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Melreren.Settings;

namespace Melreren.Input;
