/*
 * Wraps the current keyboard and mouse from the new Input System in static properties that game
 * code polls each frame, and serializes the whole World graph to a binary stream by reflection.
 * Every input property gives zero or false when its device is missing, and keyboard properties do
 * the same while Typing is set. Save and ToBytes write a header (magic, version, preview) and then
 * pass the World to Writer. Load and FromBytes pass a BinaryReader to Read, which checks that
 * header, runs Reader and then rebuilds a few fields the stream does not carry. Writer and Reader
 * must visit the same fields in the same sorted order, which Fields provides, and they must number
 * reference objects identically, starting at 1 in first-visit order.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace WorldOfObmerex
{
    /// <summary>
    /// Ввод на новой Input System (Keyboard/Mouse). Когда Typing — печать уходит в поле ввода,
    /// игровые клавиши молчат. Прокрутка колёса приходит в «пикселях/120», отдаём ±1 за щелчок.
    /// </summary>
    public static class In
    {
        /// <summary>
        /// Set while a text field has focus. K then returns null, so every keyboard-backed property
        /// reports no input, while the mouse properties keep working.
        /// </summary>
        public static bool Typing;

        /// <summary>
        /// Every keyboard property goes through this getter, so one null check covers both a
        /// missing keyboard and typing mode.
        /// </summary>
        static Keyboard K => Typing ? null : Keyboard.current;
        static Mouse M => Mouse.current;

        /// <summary>
        /// Screen position and per-frame movement of the current mouse, or zero when no mouse is
        /// connected.
        /// </summary>
        public static Vector2 MousePos => M != null ? M.position.ReadValue() : Vector2.zero;
        public static Vector2 MouseDelta => M != null ? M.delta.ReadValue() : Vector2.zero;

        /// <summary>±1 за щелчок, не больше ±3 за кадр.</summary>
        public static float Scroll
        {
            get
            {
                if (M == null) return 0f;
                float y = M.scroll.ReadValue().y;
                // Values larger than 10 in magnitude are taken as raw 120-per-notch units, so 240
                // becomes 2. Smaller values pass through unchanged, so a device that already
                // reports 1 per notch is not divided.
                if (Mathf.Abs(y) > 10f) y /= 120f;   // Windows отдаёт 120 за щелчок
                // Caps a fast spin: a raw 480 becomes 4, then is clamped to 3.
                return Mathf.Clamp(y, -3f, 3f);
            }
        }

        /// <summary>
        /// Down properties are true only on the frame the button went down. Held properties stay
        /// true for as long as it is pressed.
        /// </summary>
        public static bool LeftDown => M != null && M.leftButton.wasPressedThisFrame;
        public static bool LeftHeld => M != null && M.leftButton.isPressed;
        public static bool RightDown => M != null && M.rightButton.wasPressedThisFrame;
        public static bool RightHeld => M != null && M.rightButton.isPressed;
        public static bool MiddleHeld => M != null && M.middleButton.isPressed;

        public static Vector2 MoveAxis
        {
            get
            {
                // WASD and the arrow keys are summed per axis. Opposite keys cancel to 0, and
                // diagonals give (±1, ±1) without normalization. The y of the result carries the
                // forward (z) axis.
                if (K == null) return Vector2.zero;
                float x = 0f, z = 0f;
                if (K.wKey.isPressed || K.upArrowKey.isPressed) z += 1;
                if (K.sKey.isPressed || K.downArrowKey.isPressed) z -= 1;
                if (K.dKey.isPressed || K.rightArrowKey.isPressed) x += 1;
                if (K.aKey.isPressed || K.leftArrowKey.isPressed) x -= 1;
                return new Vector2(x, z);
            }
        }
        /// <summary>
        /// Q gives -1 and E gives +1. Holding both gives 0.
        /// </summary>
        public static float RotateAxis { get { if (K == null) return 0; float r = 0; if (K.qKey.isPressed) r -= 1; if (K.eKey.isPressed) r += 1; return r; } }
        /// <summary>
        /// Z or = gives +1 and X or - gives -1. Pressing keys from both groups cancels to 0.
        /// </summary>
        public static float ZoomAxis { get { if (K == null) return 0; float z = 0; if (K.zKey.isPressed || K.equalsKey.isPressed) z += 1; if (K.xKey.isPressed || K.minusKey.isPressed) z -= 1; return z; } }

        public static bool Shift => K != null && (K.leftShiftKey.isPressed || K.rightShiftKey.isPressed);

        /// <summary>
        /// Each of these shortcuts is true only on the frame its key went down, and it is always
        /// false during Typing.
        /// </summary>
        public static bool EscapeDown => K != null && K.escapeKey.wasPressedThisFrame;
        public static bool SpaceDown => K != null && K.spaceKey.wasPressedThisFrame;
        public static bool MapModeDown => K != null && K.mKey.wasPressedThisFrame;
        public static bool BuildDown => K != null && K.bKey.wasPressedThisFrame;
        public static bool TechDown => K != null && K.tKey.wasPressedThisFrame;
        public static bool SaveDown => K != null && K.f5Key.wasPressedThisFrame;
        public static bool HelpDown => K != null && K.f1Key.wasPressedThisFrame;
        public static bool LoadDown => K != null && K.f9Key.wasPressedThisFrame;
        public static int SpeedKeyDown
        {
            get
            {
                // Digits are checked from 1 upward, so pressing 1 and 3 on the same frame yields
                // 1. A result of 0 means no speed key was pressed.
                if (K == null) return 0;
                if (K.digit1Key.wasPressedThisFrame) return 1;
                if (K.digit2Key.wasPressedThisFrame) return 2;
                if (K.digit3Key.wasPressedThisFrame) return 3;
                if (K.digit4Key.wasPressedThisFrame) return 4;
                return 0;
            }
        }
    }

    // ---------------------------------------------------------------
    // Сохранения. Бинарный формат: всё, что лежит в World (текстовое состояние
    // карт/экранов — это всё отдельные переменные других классов, в сохранение не входит).
    //
    // Формат сейва: магия "WOS-SAVE", версия, превью (ник и дата); дальше — сами данные.
    // Вместо браузера файлов — свои слоты: Save/Load по имени.
    //   • Сериализуемые типы: примитивы, строки, массивы, List, Dictionary, HashSet и любые
    //     классы/структуры между ними. Unity-ссылки, delegate, Random и IntPtr
    //     пропускаются.
    //   • Ссылки разделяются: объект записывается один раз, остальное — индекс (id).
    //   • Ссылки на определения (BuildingDef/TechDef/MilTechDef/UnitTemplate) записываются как id.
    // ---------------------------------------------------------------
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class SinceAttribute : System.Attribute { public readonly int version; public SinceAttribute(int v) { version = v; } }

    public static class SaveSystem
    {
        /// <summary>
        /// Written into every header. Reader is given the version found in the stream, so fields
        /// marked [Since] with a higher number are left out when reading.
        /// </summary>
        const int Version = 10;          // v10: условия мира в предложении; v9: кулдаун шпионажа; v7: у стран свой стиль —
                                         // старые сейвы получают детерминированный из зерна.
        const int OldestVersion = 4;
        const string Magic = "WOS-SAVE";

        // ids в потоке объектов: 0 = null, -1 = новый объект, -2 = определение
        const int Null = 0, NewObj = -1, Def = -2;

        /// <summary>
        /// Per-type field lists for the current version. Entries are filled on first use, never
        /// cleared, and shared by all Writer and Reader instances.
        /// </summary>
        static readonly Dictionary<System.Type, System.Reflection.FieldInfo[]> fieldCache = new Dictionary<System.Type, System.Reflection.FieldInfo[]>();

        /// <summary>Кэш полей с учётом версии: поля с [Since(n)] видны только тем,
        /// кто сохранил в версии >= n.</summary>
        static readonly Dictionary<System.Type, System.Reflection.FieldInfo[]>[] oldCache
            = new Dictionary<System.Type, System.Reflection.FieldInfo[]>[Version + 1];

        // ====================================================================
        // Слоты
        // ====================================================================
        public static string Folder => Application.persistentDataPath;
        /// <summary>
        /// The slot name is inserted as-is between a prefix and the .sav extension, under
        /// persistentDataPath.
        /// </summary>
        public static string PathOf(string slot) { return System.IO.Path.Combine(Folder, "wos_" + slot + ".sav"); }
        public static bool Exists(string slot) { return System.IO.File.Exists(PathOf(slot)); }

        /// <summary>Превью из заголовка сохранения (null — слот пуст/повреждён).</summary>
        public static string Describe(string slot)
        {
            // Only the header is read. A readable header in the supported range returns the
            // preview string. A wrong magic or version returns a fixed message. Anything that
            // throws, including a missing file, returns null.
            try
            {
                using (var br = new System.IO.BinaryReader(System.IO.File.OpenRead(PathOf(slot))))
                {
                    if (br.ReadString() != Magic) return "от другой версии игры";
                    int ver = br.ReadInt32();
                    if (ver < OldestVersion || ver > Version) return "от другой версии игры";
                    return br.ReadString();
                }
            }
            catch { return null; }
        }

        public static string Delete(string slot)
        {
            // Returns null on success, including when the file did not exist, and an error message
            // otherwise.
            try { if (System.IO.File.Exists(PathOf(slot))) System.IO.File.Delete(PathOf(slot)); return null; }
            catch (System.Exception e) { return "Не удалось удалить сохранение: " + e.Message; }
        }

        // ====================================================================
        // Сохранение / загрузка
        // ====================================================================
        public static string Save(World w, string slot)
        {
            try
            {
                // The world goes to a .tmp file first, and the slot is replaced only after the
                // whole stream was written. If the write throws, the previous save file is left
                // untouched.
                string path = PathOf(slot), tmp = path + ".tmp";
                using (var fs = System.IO.File.Create(tmp))
                using (var bw = new System.IO.BinaryWriter(fs))
                {
                    bw.Write(Magic);
                    bw.Write(Version);
                    // The preview holds the player name (or ?), the month as two digits (the +1
                    // shows MonthOfYear 0 as 01), the year, and the local time of saving.
                    bw.Write((w.player != null ? w.player.name : "?") + ", " + (w.MonthOfYear + 1).ToString("00")
                             + "." + w.Year + " — " + System.DateTime.Now.ToString("dd.MM HH:mm"));
                    // The World is written with its declared type. Writer still records its
                    // runtime full name and its field count.
                    new Writer(bw).Write(w, typeof(World));
                }
                // File.Move throws when the target exists, so the old slot file is removed first.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(tmp, path);
                return null;
            }
            catch (System.Exception e) { Debug.LogError("Сохранение не удалось: " + e); return "Не удалось сохранить игру: " + e.Message; }
        }

        /// <summary>
        /// A World is returned only with error null. A header rejected inside Read and any thrown
        /// exception both give null with error set.
        /// </summary>
        public static World Load(string slot, out string error)
        {
            error = null;
            try
            {
                using (var fs = System.IO.File.OpenRead(PathOf(slot)))
                using (var br = new System.IO.BinaryReader(fs))
                    return Read(br, out error);
            }
            catch (System.Exception e) { Debug.LogError("Загрузка не удалась: " + e); error = "Не удалось загрузить сохранение (возможно, оно от другой версии игры)"; return null; }
        }

        // Общее чтение заголовка и мира (файл и сетевой обмен)
        static World Read(System.IO.BinaryReader br, out string error)
        {
            error = null;
            if (br.ReadString() != Magic) { error = "Сохранение сделано в другой версии игры"; return null; }
            int ver = br.ReadInt32();
            if (ver < OldestVersion || ver > Version) { error = "Сохранение сделано в другой версии игры"; return null; }
            // Read only to move the stream forward. Network snapshots put a fixed marker here
            // instead of a real preview.
            br.ReadString();    // превью

            // Passing the stored version makes Fields(t, ver) drop newer fields, so the per-class
            // field counts match what was written.
            var w = (World)new Reader(br, ver).Read(typeof(World));
            // сервисные поля (не «игровое состояние», в сейв не входят)
            if (w.rnd == null) w.rnd = new Rng(w.seed * 31 + w.month);
            // Always replaced with an empty list, whatever the stream contained.
            w.events = new System.Collections.Generic.List<GameEvent>();    // лента уведомлений — часть UI
            // cтиль наций: до v7 сейв его не содержит — детерминированно из зерна
            if (ver < 7) foreach (var cc in w.countries) cc.style = CountryStyles.ForSeed(w.seed, cc.id);
            return w;
        }

        // ====================================================================
        // Обмен состоянием по сети: тот же бинарный формат, сжатый, в памяти.
        // Хост шлёт снимок мира, клиент разворачивает его.
        // ====================================================================
        public static byte[] ToBytes(World w)
        {
            // The GZipStream is opened with leaveOpen true and disposed before ToArray. Disposing
            // flushes the compressed tail into ms, and leaveOpen keeps ms readable afterwards.
            using (var ms = new System.IO.MemoryStream())
            {
                // gzip: снимок мира сырьём слишком велик для сети
                using (var gz = new System.IO.Compression.GZipStream(ms,
                    System.IO.Compression.CompressionLevel.Fastest, true))
                using (var bw = new System.IO.BinaryWriter(gz))
                {
                    bw.Write(Magic);
                    bw.Write(Version);
                    bw.Write("net");
                    new Writer(bw).Write(w, typeof(World));
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Any failure, corrupt gzip data included, ends as null with error set.
        /// </summary>
        public static World FromBytes(byte[] data, out string error)
        {
            error = null;
            try
            {
                using (var ms = new System.IO.MemoryStream(data))
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (var raw = new System.IO.MemoryStream())
                {
                    // распаковываем целиком: читателю нужен известный объём данных
                    gz.CopyTo(raw);
                    // Rewinds after the copy; otherwise Read would start at the end of the data.
                    raw.Position = 0;
                    using (var br = new System.IO.BinaryReader(raw))
                        return Read(br, out error);
                }
            }
            catch (System.Exception e) { Debug.LogError("Не удалось принять мир по сети: " + e); error = "Не удалось принять мир от хоста"; return null; }
        }

        // ====================================================================
        // Кто вообще сериализуется
        // ====================================================================
        static bool Skip(System.Type t)
        {
            // Checks recursively through array element types and generic arguments, so a List or
            // Dictionary whose argument is excluded drops the whole field.
            if (t.IsArray) return Skip(t.GetElementType());
            if (t.IsGenericType)
                foreach (var a in t.GetGenericArguments()) if (Skip(a)) return true;
            return typeof(UnityEngine.Object).IsAssignableFrom(t) || typeof(System.Delegate).IsAssignableFrom(t)
                || t == typeof(System.Random) || t == typeof(System.IntPtr);
        }
        static bool IsDef(System.Type t)
        {
            // Exact type match, so a subclass of a definition type is saved as an ordinary object.
            return t == typeof(BuildingDef) || t == typeof(TechDef) || t == typeof(MilTechDef)
                   || t == typeof(UnitTemplate);
        }
        static string DefId(object o)
        {
            // Relies on IsDef having matched: anything that is none of the first three types is
            // cast to UnitTemplate.
            var b = o as BuildingDef; if (b != null) return b.id;
            var p = o as TechDef; if (p != null) return p.id;
            var m = o as MilTechDef; if (m != null) return m.id;
            return ((UnitTemplate)o).id;
        }
        static object DefById(System.Type t, string id)
        {
            // The lookup is chosen by the declared type t, not the runtime type that was written.
            // What Get returns for an unknown id is up to each database.
            if (t == typeof(BuildingDef)) return BuildingDB.Get(id);
            if (t == typeof(TechDef)) return TechDB.Get(id);
            if (t == typeof(MilTechDef)) return MilTechDB.Get(id);
            return TemplateDB.Get(id);
        }
        static System.Reflection.FieldInfo[] Fields(System.Type t)
        {
            System.Reflection.FieldInfo[] c;
            if (fieldCache.TryGetValue(t, out c)) return c;
            var list = new List<System.Reflection.FieldInfo>();
            // Walks from t up the base-class chain and collects the public instance fields
            // declared at each level. Skipped types and [NonSerialized] fields are left out, and
            // non-public fields are never saved.
            for (var b = t; b != null && b != typeof(object) && b != typeof(System.ValueType); b = b.BaseType)
                foreach (var f in b.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                    if (!Skip(f.FieldType) && !f.IsNotSerialized) list.Add(f);
            // Sorting by ordinal name gives the same order on write and read. Renaming a field
            // therefore moves it in the stream layout.
            list.Sort((a, b2) => string.CompareOrdinal(a.Name, b2.Name));   // порядок от компилятора не зависит
            c = list.ToArray();
            fieldCache[t] = c;
            return c;
        }

        /// <summary>Поля, знакомые сейву версии ver (более новые пропускаем).</summary>
        static System.Reflection.FieldInfo[] Fields(System.Type t, int ver)
        {
            // The current version uses the full list. Older versions get a filtered copy.
            if (ver >= Version) return Fields(t);
            // Holds one lazily created dictionary per version, indexed directly by ver. Read keeps
            // ver between OldestVersion and Version.
            if (oldCache[ver] == null) oldCache[ver] = new Dictionary<System.Type, System.Reflection.FieldInfo[]>();
            System.Reflection.FieldInfo[] c;
            if (oldCache[ver].TryGetValue(t, out c)) return c;
            var list = new List<System.Reflection.FieldInfo>();
            foreach (var f in Fields(t))
            {
                var s = (SinceAttribute)System.Attribute.GetCustomAttribute(f, typeof(SinceAttribute));
                // A field without [Since] counts as present in every version. A field marked
                // [Since(9)] is read from a v9 save but not from a v8 one.
                if (s == null || s.version <= ver) list.Add(f);
            }
            c = list.ToArray();
            oldCache[ver][t] = c;
            return c;
        }

        // примитивы: массовая копия дешевле поэлементной записи
        static bool Blittable(System.Type e) { return e.IsPrimitive; }

        // ====================================================================
        // Запись
        // ====================================================================
        sealed class RefComparer : System.Collections.Generic.IEqualityComparer<object>
        {
            /// <summary>
            /// Compares by reference and uses the identity hash. Two objects with equal values are
            /// still written separately, and any overridden Equals or GetHashCode is ignored.
            /// </summary>
            bool System.Collections.Generic.IEqualityComparer<object>.Equals(object a, object b) { return a == b; }
            int System.Collections.Generic.IEqualityComparer<object>.GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        sealed class Writer
        {
            readonly System.IO.BinaryWriter w;
            /// <summary>
            /// Maps each written reference object to its 1-based id, assigned in first-write order.
            /// Reader appends objects to objs in the same order, so id n is objs[n-1].
            /// </summary>
            readonly Dictionary<object, int> ids = new Dictionary<object, int>(new RefComparer());
            public Writer(System.IO.BinaryWriter bw) { w = bw; }

            public void Write(object v, System.Type t)
            {
                // Enums are always stored as a four-byte Int32, whatever their underlying type.
                if (t.IsEnum) { w.Write(System.Convert.ToInt32(v)); return; }
                if (t.IsPrimitive) { Prim(v, t); return; }
                // A bool presence flag comes before the text, so null is read back as null.
                if (t == typeof(string)) { w.Write(v != null); if (v != null) w.Write((string)v); return; }
                if (t.IsValueType)
                {
                    // Structs are written inline, field by field, with no id and no type name. The
                    // reader builds the declared struct type.
                    foreach (var f in Fields(t)) Write(f.GetValue(v), f.FieldType);
                    return;
                }
                if (v == null) { w.Write(Null); return; }

                // A field declared as a base class may hold a subclass. The subclass's full name
                // is written further down and resolved on read.
                var rt = v.GetType();     // фактический тип (поле может хранить наследника)
                if (IsDef(rt)) { w.Write(Def); w.Write(DefId(v)); return; }
                int found;
                // An object already written becomes just its id. This keeps shared references
                // shared and stops cycles from recursing forever.
                if (ids.TryGetValue(v, out found)) { w.Write(found); return; }
                // The id is assigned before the contents are written. If the object's own fields
                // point back to it, only the id is written: the first object gets 1, the next new
                // one 2.
                ids[v] = ids.Count + 1;
                w.Write(NewObj);

                if (rt.IsArray)
                {
                    var arr = (System.Array)v;
                    var et = rt.GetElementType();
                    // Arrays are stored as rank, then each dimension's length, then the contents.
                    // The element type is not stored; Reader takes it from the declared type.
                    w.Write(arr.Rank);
                    for (int r = 0; r < arr.Rank; r++) w.Write(arr.GetLength(r));
                    // Primitive arrays are copied as raw bytes. Write(byte[]) adds no length
                    // prefix, so the reader recomputes the byte count from the dimensions.
                    if (Blittable(et))
                    {
                        var bytes = new byte[System.Buffer.ByteLength(arr)];
                        System.Buffer.BlockCopy(arr, 0, bytes, 0, bytes.Length);
                        w.Write(bytes);
                    }
                    else foreach (var item in arr) Write(item, et);
                }
                else if (rt.IsGenericType)
                {
                    var gd = rt.GetGenericTypeDefinition();
                    var ga = rt.GetGenericArguments();
                    // Each collection is written as a count followed by its elements, using the
                    // declared generic arguments as the element types.
                    if (gd == typeof(List<>))
                    {
                        var l = (System.Collections.IList)v;
                        w.Write(l.Count);
                        foreach (var item in l) Write(item, ga[0]);
                    }
                    else if (gd == typeof(Dictionary<,>))
                    {
                        var d = (System.Collections.IDictionary)v;
                        w.Write(d.Count);
                        foreach (System.Collections.DictionaryEntry p in d) { Write(p.Key, ga[0]); Write(p.Value, ga[1]); }
                    }
                    else if (gd == typeof(HashSet<>))
                    {
                        // The set is only seen as IEnumerable here, so it is enumerated once to
                        // count and once more to write.
                        int countH = 0; foreach (var _ in (System.Collections.IEnumerable)v) countH++;
                        w.Write(countH);
                        foreach (var item in (System.Collections.IEnumerable)v) Write(item, ga[0]);
                    }
                    else throw new System.NotSupportedException("Тип не поддерживается сохранением: " + rt);
                }
                else
                {
                    // Other classes are written as full type name, field count, then the fields in
                    // sorted order. Reader compares the count with its own list.
                    w.Write(rt.FullName);
                    var fs = Fields(rt);
                    w.Write(fs.Length);
                    foreach (var f in fs) Write(f.GetValue(v), f.FieldType);
                }
            }

            void Prim(object v, System.Type t)
            {
                // Each branch writes the fixed BinaryWriter width for its type. Any other
                // primitive reaches the exception.
                if (t == typeof(int)) w.Write((int)v);
                else if (t == typeof(float)) w.Write((float)v);
                else if (t == typeof(bool)) w.Write((bool)v);
                else if (t == typeof(byte)) w.Write((byte)v);
                else if (t == typeof(short)) w.Write((short)v);
                else if (t == typeof(long)) w.Write((long)v);
                else if (t == typeof(double)) w.Write((double)v);
                else if (t == typeof(char)) w.Write((char)v);
                else if (t == typeof(uint)) w.Write((uint)v);
                else if (t == typeof(ushort)) w.Write((ushort)v);
                else if (t == typeof(sbyte)) w.Write((sbyte)v);
                else if (t == typeof(ulong)) w.Write((ulong)v);
                else throw new System.NotSupportedException("Тип не поддерживается сохранением: " + t);
            }
        }

        // ====================================================================
        // Чтение
        // ====================================================================
        sealed class Reader
        {
            /// <summary>
            /// Type names from the stream are resolved only within the assembly that defines World.
            /// </summary>
            static readonly System.Reflection.Assembly asm = typeof(World).Assembly;
            readonly System.IO.BinaryReader r;
            readonly int ver;
            /// <summary>
            /// Reference objects in creation order. A stored id n refers to objs[n-1].
            /// </summary>
            readonly List<object> objs = new List<object>();

            public Reader(System.IO.BinaryReader br, int version) { r = br; ver = version; }

            // сколько байт ещё осталось в потоке
            long Left { get { var s = r.BaseStream; return s.CanSeek ? s.Length - s.Position : long.MaxValue; } }

            // наименьшее число байт, которое занимает в потоке одно значение типа t
            long MinSize(System.Type t)
            {
                // Lower bounds in bytes for the length checks below. Enums and object references
                // take 4 (an id) and a string takes 1 (its flag). A char takes 1, because a char
                // can take a single byte in the reader's encoding. A struct takes the sum of its
                // fields, so int plus bool gives 5.
                if (t.IsEnum) return 4;
                if (t == typeof(char)) return 1;
                // A primitive's size is measured from a one-element array, for example 8 for
                // double.
                if (t.IsPrimitive) return System.Buffer.ByteLength(System.Array.CreateInstance(t, 1));
                if (t == typeof(string)) return 1;
                if (!t.IsValueType) return 4;
                long n = 0;
                foreach (var f in Fields(t, ver)) n += MinSize(f.FieldType);
                return n;
            }

            public object Read(System.Type t)
            {
                if (t.IsEnum) return System.Enum.ToObject(t, r.ReadInt32());
                if (t.IsPrimitive) return Prim(t);
                if (t == typeof(string)) return r.ReadBoolean() ? r.ReadString() : (object)null;
                if (t.IsValueType)
                {
                    var s = System.Activator.CreateInstance(t);
                    foreach (var f in Fields(t, ver)) f.SetValue(s, Read(f.FieldType));
                    return s;
                }
                // Reference types start with an id. 0 means null, -2 means a definition id string
                // follows, a positive id means an earlier object, and -1 means a new object
                // follows.
                int id = r.ReadInt32();
                if (id == Null) return null;
                if (id == Def) return DefById(t, r.ReadString());
                // A positive id beyond objs.Count throws, and Load or FromBytes turns that into an
                // error.
                if (id > 0) return objs[id - 1];

                if (t.IsArray)
                {
                    var et = t.GetElementType();
                    int rank = r.ReadInt32();
                    // Rank and lengths are checked against the remaining bytes before any
                    // allocation. With 100 bytes left, 20 ints pass (100/4 = 25), while 20 longs
                    // throw (100/8 = 12).
                    if (rank < 0 || rank * 4L > Left) throw new System.IO.InvalidDataException("Повреждённые данные сохранения");
                    var len = new int[rank];
                    long need = MinSize(et), total = 1;
                    for (int k = 0; k < rank; k++)
                    {
                        len[k] = r.ReadInt32();
                        if (len[k] < 0) throw new System.IO.InvalidDataException("Повреждённые данные сохранения");
                        total *= len[k];
                        // need is 0 only for structs without fields, which skips the check. The
                        // running product is tested after each dimension.
                        if (need > 0 && total > Left / need) throw new System.IO.InvalidDataException("Повреждённые данные сохранения");
                    }
                    var arr = System.Array.CreateInstance(et, len);
                    objs.Add(arr);            // до элементов: циклические ссылки замкнутся
                    if (Blittable(et))
                    {
                        // The byte count comes from the newly allocated array, which matches what
                        // Writer's BlockCopy produced for the same dimensions.
                        var bytes = r.ReadBytes(System.Buffer.ByteLength(arr));
                        System.Buffer.BlockCopy(bytes, 0, arr, 0, bytes.Length);
                    }
                    else if (rank == 1) for (int i = 0; i < len[0]; i++) arr.SetValue(Read(et), i);
                    else if (rank == 2) for (int i = 0; i < len[0]; i++) for (int j = 0; j < len[1]; j++) arr.SetValue(Read(et), i, j);
                    else throw new System.NotSupportedException("Массивы такой размерности не поддерживаются");
                    return arr;
                }
                if (t.IsGenericType)
                {
                    var gd = t.GetGenericTypeDefinition();
                    var ga = t.GetGenericArguments();
                    // The collection is registered in objs before its elements are read, matching
                    // Writer, which gave it an id before writing them.
                    var o = System.Activator.CreateInstance(t);
                    objs.Add(o);
                    int cnt = r.ReadInt32();
                    long per = gd == typeof(Dictionary<,>) ? MinSize(ga[0]) + MinSize(ga[1]) : MinSize(ga[0]);
                    // The same size guard: Dictionary<int,int> needs 8 bytes per entry, so a count
                    // of 1000 with 4000 bytes left (room for 500) is rejected.
                    if (cnt > 0 && per > 0 && cnt > Left / per) throw new System.IO.InvalidDataException("Повреждённые данные сохранения");
                    if (gd == typeof(List<>))
                    {
                        var l = (System.Collections.IList)o;
                        for (int i = 0; i < cnt; i++) l.Add(Read(ga[0]));
                    }
                    else if (gd == typeof(Dictionary<,>))
                    {
                        var d = (System.Collections.IDictionary)o;
                        // Uses the indexer, so a repeated key overwrites the earlier value instead
                        // of throwing.
                        for (int i = 0; i < cnt; i++) { var key = Read(ga[0]); d[key] = Read(ga[1]); }
                    }
                    else                        // HashSet<T>
                    {
                        // Add is found by reflection, and one argument array is reused for every
                        // call.
                        var add = t.GetMethod("Add");
                        var args = new object[] { null };
                        for (int i = 0; i < cnt; i++) { args[0] = Read(ga[0]); add.Invoke(o, args); }
                    }
                    return o;
                }

                string name = r.ReadString();
                // The name was written from FullName, so a renamed or moved class fails here with
                // InvalidDataException.
                var rt = asm.GetType(name);
                if (rt == null) throw new System.IO.InvalidDataException("Неизвестный тип в сохранении: " + name);
                // Field initializers do not run either. Fields absent from the stream keep their
                // defaults, and Read fills some of them afterwards.
                var obj = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(rt);  // конструкторы не зовём
                objs.Add(obj);
                var known = Fields(rt, ver);
                // The stored count must equal the number of fields known for the save's version.
                // Adding a field without [Since], or removing one, makes older saves fail here.
                if (r.ReadInt32() != known.Length)
                    throw new System.IO.InvalidDataException("Сохранение от другой версии игры: изменился " + name);
                foreach (var f in known) f.SetValue(obj, Read(f.FieldType));
                return obj;
            }

            object Prim(System.Type t)
            {
                // Mirrors Writer.Prim. Each branch reads the width that was written for its type.
                if (t == typeof(int)) return r.ReadInt32();
                if (t == typeof(float)) return r.ReadSingle();
                if (t == typeof(bool)) return r.ReadBoolean();
                if (t == typeof(byte)) return r.ReadByte();
                if (t == typeof(short)) return r.ReadInt16();
                if (t == typeof(long)) return r.ReadInt64();
                if (t == typeof(double)) return r.ReadDouble();
                if (t == typeof(char)) return r.ReadChar();
                if (t == typeof(uint)) return r.ReadUInt32();
                if (t == typeof(ushort)) return r.ReadUInt16();
                if (t == typeof(sbyte)) return r.ReadSByte();
                if (t == typeof(ulong)) return r.ReadUInt64();
                throw new System.NotSupportedException("Тип не поддерживается сохранением: " + t);
            }
        }
    }
}
