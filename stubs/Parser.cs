/*
 * Stand-in for the pipeline host's node classes (FVIL.Parser): only what the node in src/ uses.
 * The host program itself is not rebuilt; example/ does its part.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.Serialization;
using FVIL.Forms;

namespace FVIL.Parser
{
    public enum VisibleLevel { }

    public class ParserProperty
    {
        public ParserProperty(string name, object data, Type type)
        {
            Name = name;
            Data = data;
            Type = type;
        }

        public string Name { get; private set; }
        public object Data { get; set; }
        public Type Type { get; private set; }
    }

    public class ParserOverlay
    {
        public List<IDisposable> Figures { get; } = new List<IDisposable>();
    }

    [Serializable()]
    public abstract class ParserNodeUnit : ISerializable, IDisposable
    {
        protected ParserNodeUnit() { }

        /// <summary>GetObjectData が名前で格納した値を、同名の書き込み可能な public プロパティに戻します。</summary>
        protected ParserNodeUnit(SerializationInfo info, StreamingContext context)
        {
            foreach (SerializationEntry entry in info)
            {
                PropertyInfo pi = GetType().GetProperty(entry.Name);
                if (pi != null && pi.CanWrite) pi.SetValue(this, entry.Value, null);
            }
        }

        [Browsable(false)] public string Name { get; set; }
        [Browsable(false)] public string ImageKey { get; set; }
        [Browsable(false)] public List<ParserProperty> DataIn { get; } = new List<ParserProperty>();
        [Browsable(false)] public List<ParserProperty> DataOut { get; } = new List<ParserProperty>();
        [Browsable(false)] public ParserOverlay OverlayOut { get; } = new ParserOverlay();

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);
            info.AddValue("ImageKey", ImageKey);
        }

        protected void Resize(List<ParserProperty> list, int count)
        {
            while (list.Count < count) list.Add(null);
            list.RemoveRange(count, list.Count - count);
        }

        public virtual void Setup() { }
        public virtual void Dispose() { }

        // src の書き込み可能な public プロパティを写します
        public virtual object CopyFrom(object src)
        {
            foreach (PropertyInfo pi in GetType().GetProperties())
                if (pi.CanWrite) pi.SetValue(this, pi.GetValue(src, null), null);
            return this;
        }

        public virtual void SetupOverlay(CFviImageView view) { }
        public virtual void DisposeOverlay(CFviImageView view) { }
        public virtual void ChangeVisibleLevel(VisibleLevel level) { }

        public abstract void Execute(object sender, EventArgs e);
        public abstract void Update(object sender, EventArgs e);
        public abstract void Prepare(object sender, EventArgs e);
        public abstract void Restore(object sender, EventArgs e);
        public abstract void Reset(object sender, EventArgs e);
        public abstract void Draw(CFviImageView view);
        public abstract void Clear(CFviImageView view);
    }
}
