namespace CycleGUI { internal class NsPlaceholder_CycleGUI { } }
namespace CycleGUI.Draw3D { internal class NsPlaceholder_CycleGUI_Draw3D { } }
