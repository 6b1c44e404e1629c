/*
 * Registers this assembly's node types with the Ventuz designer's metadata, icon and toolbox
 * systems. Init first requires a non-empty license key set, marks itself done, and stops there
 * outside design mode. In design mode it scans for types carrying KfNodeAttr and builds an XML
 * MetaData tree, which it hands to MetaDataManager's non-public Add through reflection. It also
 * records each type's icon resource name, then loads those images and passes them to the icon
 * manager's non-public AddBitmap. Finally, when Utilities.Designer.dll sits beside
 * Ventuz.Kernel.dll, InitToolBox adds the assembly to the designer toolbox and sets the Sollemex
 * tab image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Xml.Linq;
using TD.SandDock;
using Ventuz.Designer.Shared;
using Ventuz.Kernel.CModel;
using Ventuz.Kernel.MetaData;
using Utilities.Designer;
using System.Resources;
using Ventuz.Basics;
using System.IO;
using Utilities.Tools;

namespace Sollemex.Kernel
{
    public class MetaDataHelper
    {
        private static bool inited = false;

        public static void Init()
        {
            if (inited)
            {
                return;
            }
            // A null or empty key collection makes Init throw before inited is set, so every later
            // call repeats the check and throws again.
            var keys = License.LicenseBase.UpdataKeys(null, null);
            if (keys == null || keys.Count == 0)
            {
                throw new Exception("Have no authority.");
            }
            // Set before the design-mode check, so at runtime the first successful call also makes
            // later calls return at once.
            inited = true;
            Log.Info("MetaDataHelper", "Begin inite");
            // 当在运行中的时候这里都会返回 false，按照 Ventuz 的设计
            // 所有的节点元数据都是在 Designer 中注入的
            if (!VCommonRemoting2.DesignMode) return;
            // Maps each node type's full name to the resource name of its image; it is filled by
            // the scan and read by the icon step.
            Dictionary<string, string> iconClasses = new Dictionary<string, string>();

            ResourceManager resourceManager;

            try
            {
                XElement root = new XElement("MetaData");
                root.SetAttributeValue("defaultProject", "DB1AC8F2-8546-4258-90A6-21EF76C0709E");
                // Only types in this assembly are scanned, and each one with KfNodeAttr yields one
                // Class element.
                foreach (var type in typeof(MetaDataHelper).Assembly.GetTypes())
                {
                    var nodeAttr = type.GetCustomAttribute(typeof(KfNodeAttr)) as KfNodeAttr;
                    if (nodeAttr == null)
                    {
                        continue;
                    }
                    XElement classElement = new XElement("Class");
                    classElement.SetAttributeValue("Key", type.FullName);
                    // A null Category falls back to "Sollemex", which is the tab text InitToolBox
                    // later searches for.
                    classElement.SetAttributeValue("Category", nodeAttr.Category ?? "Sollemex");
                    XElement toolbox = new XElement("Toolbox");
                    // Both icon references use the full type name as key, matching the key pair
                    // built for AddBitmap below.
                    toolbox.SetAttributeValue("Icon", type.FullName);
                    toolbox.SetAttributeValue("DefaultName", nodeAttr.Name ?? type.Name);
                    toolbox.SetValue(nodeAttr.Name ?? type.Name);
                    classElement.Add(toolbox);
                    XElement icon = new XElement("Icon");
                    icon.SetValue(type.FullName);
                    classElement.Add(icon);
                    root.Add(classElement);
                    // Example: with no Icon and type Sollemex.Kernel.Foo this gives
                    // "Node_Sollemex_Kernel_Foo"; an Icon of "Foo.png" gives "Foo".
                    iconClasses[type.FullName] = (nodeAttr.Icon ?? "Node." + type.FullName).Replace(".png", "").Replace(".", "_");
                }
                // Add is looked up by name among non-public static methods; if it is not found, no
                // metadata is registered, yet the completion message is still logged.
                var addMethod = typeof(MetaDataManager)
                .GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Static);
                if (addMethod != null)
                {
                    addMethod.Invoke(null, new object[] { root });
                }
                Log.Info("Finish init meta");
            }
            catch (Exception ex)
            {
                // Returning here skips the icon and toolbox steps, and because inited is already
                // true, Init will not retry them.
                Log.Error(ex.Message);
                return;
            }

            resourceManager = new ResourceManager(typeof(Resource));
            try
            {
                IconManager iconManager = UIStyle.IconManager;
                MethodInfo method = iconManager.GetType()
                        .GetMethod("AddBitmap", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (var item in iconClasses)
                {
                    // Splits at the first dot, so Sollemex.Kernel.Foo becomes "Sollemex" and
                    // "Kernel.Foo".
                    string assemblyName = item.Key.Substring(0, item.Key.IndexOf('.'));
                    string resourceKey = item.Key.Substring(item.Key.IndexOf('.') + 1);
                    method.Invoke(iconManager, new object[] { assemblyName, resourceKey, resourceManager.GetObject(item.Value) as Image });
                }
            }
            catch (Exception ex)
            {
                // Icon failures are only logged, and the toolbox step still runs.
                Log.Info(ex.Message);
            }

            if (VCommonRemoting2.DesignMode)
            {
                // 根据目录中是否有 Utilities.Designer 这个组件来判定是否是 Edit，还是 api 调用了 vsl
                string path = typeof(Axis).Assembly.Location;
                // The Designer DLL path is derived by swapping the file name in the location of
                // the assembly that holds Axis.
                string netPath = path.Replace("Ventuz.Kernel.dll", "Utilities.Designer.dll");
                if (File.Exists(netPath))
                {
                    InitToolBox(resourceManager);
                }
            }
        }

        private static void InitToolBox(ResourceManager resource)
        {
            try
            {
                // The main form and its private toolBox field are reached by reflection; any
                // missing type or member throws and is logged by the outer catch.
                object main = Helper.GetInstance().GetMainForm();
                Assembly assembly = main.GetType().Assembly;
                var vtoolbox = assembly.GetType("Ventuz.Designer.VToolBox");
                var addAssembly = vtoolbox.GetMethod("AddAssembly", BindingFlags.Public | BindingFlags.Instance);
                //直接调用不支持 Utilities.Designer 的调用目录，所以设置捕获
                var field = main.GetType().GetField("toolBox", BindingFlags.NonPublic | BindingFlags.Instance);
                var toolBox = field.GetValue(main);
                if (addAssembly != null)
                {
                    try
                    {
                        // A failure while adding the assembly is logged here, so the tab image is
                        // still set afterwards.
                        addAssembly.Invoke(toolBox, new object[] { typeof(MetaDataHelper).Assembly });
                    }
                    catch (Exception ex)
                    {
                        Log.Info(ex.Message);
                    }
                }
                FieldInfo fieldInfo = toolBox.GetType()
                    .GetField("tabControl", BindingFlags.NonPublic | BindingFlags.Instance);
                var tabControl = (TabControl)fieldInfo.GetValue(toolBox);
                TabPage targetPage = null;
                // Takes the first tab titled "Sollemex", the default category written in Init.
                foreach (TabPage tabPage in tabControl.TabPages)
                {
                    if (tabPage.Text == "Sollemex")
                    {
                        targetPage = tabPage;
                        break;
                    }
                }
                targetPage.TabImage = resource.GetObject("sollemex16") as Image;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }
    }
}
