namespace CycleGUI
{
    public class SoftwareBitmap { }
}
