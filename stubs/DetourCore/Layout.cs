// Stand-in for DetourCore's cart layout, written for this project from its callers
// (WorkspacePainter, LiteAPI, DetourLib): the components mounted on the cart, each with a name
// and a mounting pose (x, y in mm, th in degrees) in the cart frame, and the chassis outline.
using Newtonsoft.Json;

namespace DetourCore.CartDefinition.LayoutDefinition
{
    public abstract class Component
    {
        public string name;
        public float x, y, th;

        /// <summary>Runtime state of the component (e.g. Lidar2DStat); not part of the settings.</summary>
        [JsonIgnore] public object status;
    }
}

namespace DetourCore.CartDefinition
{
    using DetourCore.CartDefinition.LayoutDefinition;

    public class CartLayout
    {
        public Chassis chassis = new Chassis();
        public List<Component> components = new List<Component>();

        public T FindByName<T>(string name) where T : Component =>
            components.OfType<T>().FirstOrDefault(c => c.name == name);
    }

    public class Chassis
    {
        /// <summary>Outline corners in the cart frame, flattened: x0, y0, x1, y1, ... (mm).</summary>
        public float[] contour = Array.Empty<float>();
    }
}
