// Stand-in for the outside Cliver routines library: settings kept as JSON files (Cliver.Serializable, Settings,
// UserSettings, Config), with only the members that the program calls.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Newtonsoft.Json;

namespace Cliver
{
    public abstract class Serializable
    {
        /// <summary>
        /// The file the object is stored in.
        /// </summary>
        [JsonIgnore]
        public string __File { get; internal set; }

        /// <summary>
        /// Null when the file does not exist.
        /// </summary>
        public static T Load<T>(string file) where T : Serializable
        {
            if (!File.Exists(file))
                return null;
            T o = JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
            o.__File = file;
            return o;
        }
    }

    public abstract class Settings : Serializable
    {
        /// <summary>
        /// Marks a settings field that the program needs at start; Config.Reload fills every settings field.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field)]
        public class ObligatoryAttribute : Attribute
        {
        }

        internal abstract string StorageDir { get; }

        public virtual void Saving()
        {
        }

        public virtual void Loaded()
        {
        }

        public void Save()
        {
            Saving();
            Directory.CreateDirectory(Path.GetDirectoryName(__File));
            File.WriteAllText(__File, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Sets every value back to the default and then to what the file holds, if it exists.
        /// </summary>
        public void Reload()
        {
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(Activator.CreateInstance(GetType())), this);
            if (File.Exists(__File))
                JsonConvert.PopulateObject(File.ReadAllText(__File), this);
            Loaded();
        }
    }

    /// <summary>
    /// Settings kept in the user's data folder.
    /// </summary>
    public abstract class UserSettings : Settings
    {
        internal override string StorageDir => Log.CompanyUserDataDir;
    }

    public static class Config
    {
        /// <summary>
        /// Fills every static Settings field of the assemblies that use this library from its file
        /// &lt;storageDir&gt;/&lt;declaring type&gt;.&lt;field&gt;.json (storageDir null: the settings type's own folder), or with the
        /// defaults when there is no file. A file that cannot be read gives the defaults unless throwOnLoadError.
        /// </summary>
        public static void Reload(string storageDir, bool throwOnLoadError)
        {
            string cliver = typeof(Config).Assembly.GetName().Name;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == cliver)))
                foreach (Type t in a.GetTypes())
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (!typeof(Settings).IsAssignableFrom(f.FieldType) || f.FieldType.IsAbstract)
                            continue;
                        Settings s = (Settings)Activator.CreateInstance(f.FieldType);
                        s.__File = (storageDir ?? s.StorageDir) + Path.DirectorySeparatorChar + t.FullName + "." + f.Name + ".json";
                        try
                        {
                            s.Reload();
                        }
                        catch
                        {
                            if (throwOnLoadError)
                                throw;
                            string file = s.__File;
                            s = (Settings)Activator.CreateInstance(f.FieldType);
                            s.__File = file;
                        }
                        setStaticField(f, s);
                    }
        }

        /// <summary>
        /// Settings fields are static readonly, which FieldInfo.SetValue refuses on newer runtimes; an stsfld
        /// emitted in a DynamicMethod sets them on every runtime.
        /// </summary>
        static void setStaticField(FieldInfo f, object value)
        {
            DynamicMethod dm = new DynamicMethod("set_" + f.Name, null, new Type[] { typeof(object) }, f.DeclaringType.Module, true);
            ILGenerator il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, f.FieldType);
            il.Emit(OpCodes.Stsfld, f);
            il.Emit(OpCodes.Ret);
            dm.Invoke(null, new object[] { value });
        }
    }
}
