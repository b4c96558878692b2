using Fieldmax2DLLServerNET;

using Microsoft.Win32;

namespace CommsLibrary
{
}
