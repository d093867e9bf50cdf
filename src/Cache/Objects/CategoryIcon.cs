/*
 * Caches one category icon: the entry keeps the numeric id and the GUID, while the icon bytes live
 * in a separate .ico file named after the GUID in the serialization folder. FromClient writes that
 * file through the private SaveIcon and marks the entry fully loaded. ToClient and IsIconValid
 * succeed only while that state holds and no refresh is pending, and ToClient also needs LoadIcon
 * to read the file. SaveIcon(string) copies the file elsewhere, and OnRemove deletes it after the
 * base removal.
 */
using System;
using System.IO;
using CCServerProxies.Cache;
using CCServerProxies.Cache.Base;

namespace CCServerProxies.Cache.Objects
{
	internal class CategoryIcon : CacheObject, ISimpleObjectConversion<CCServerProxies.Content.CategoryIcon>
	{
		private long m_id;
		private Guid m_internalName;
		public CategoryIcon(string key) : base(key)
		{
		}
		#region Properties
		[CacheXmlIgnore]
		public override string Key
		{
			// The key and the GUID are one value, so the icon file name follows the key; the
			// setter throws FormatException for a string that is not a GUID.
			get { return InternalName.ToString(); }
			protected set { InternalName = new Guid(value); }
		}
		public long Id
		{
			get { return m_id; }
			protected set { m_id = value; }
		}
		public Guid InternalName
		{
			get { return m_internalName; }
			protected set { m_internalName = value; }
		}
		#endregion //Properties
		#region Base Members
		public override void OnRemove()
		{
			base.OnRemove();
			try
			{
				File.Delete(GetIconFileName());
			}
			catch { }
		}
		#endregion //Base Members
        #region Icon
        private string GetIconFileName() { 
            // Without a serialization folder the name is relative and resolves against the process
            // working directory.
            string iconFile = string.Format ("{0}.ico", Key);
            if (string.IsNullOrEmpty(SerializationFolder))
                return iconFile;
            else
                return System.IO.Path.Combine(SerializationFolder, iconFile);
        }
        /// <summary>
        /// A zero-length file gives an empty array and true, which ToClient treats as no icon; a
        /// missing or unreadable file leaves icon null and returns false.
        /// </summary>
        public bool LoadIcon(out byte[] icon)
        {
            icon = null;
            
            FileStream fs = null;
            BinaryReader br = null;
            try
            {
                fs = File.Open(GetIconFileName(), FileMode.Open, FileAccess.Read, FileShare.Read);
                br = new BinaryReader(fs);
                icon = br.ReadBytes((int)(fs.Length));
            }
            catch
            {
            }
            if (br != null)
                br.Close();
            if (fs != null)
                fs.Close();
            return (icon != null);
        }
        /// <summary>
        /// File.Create truncates any existing icon, and a null value leaves a zero-length file, the
        /// form ToClient reads as no icon.
        /// </summary>
        private void SaveIcon(byte[] value)
        {
            FileStream fs = null;
            BinaryWriter bw = null;
            bool saved = false;
            try
            {
                fs = File.Create(GetIconFileName());
                if (value != null)
                {
                    bw = new BinaryWriter(fs);
                    bw.Write(value);
                }
                saved = true;
            }
            catch
            {
                // Retries only when the file could not be opened at all, as when the folder does
                // not exist yet; a failure after the file was opened is not retried and is cleaned
                // up in finally.
                if (fs == null)
                {
	                try
	                {
		                if (!Directory.Exists(SerializationFolder))
		                    Directory.CreateDirectory(SerializationFolder);
		                fs = File.Create(GetIconFileName());
		                if (value != null)
		                {
			                bw = new BinaryWriter(fs);
			                bw.Write(value);
		                }
		                saved = true;
	                }
	                catch
	                {
	                }
                }
            }
            finally
            {
                if (bw != null)
                    bw.Close();
                if (fs != null)
                    fs.Close();
                // A write that failed after the file was created leaves no truncated icon to serve.
                if (!saved && fs != null)
                    File.Delete(GetIconFileName());
            }
        }
        #endregion Icon
        #region ISimpleObjectConversion Members
        /// <summary>
        /// Copies the cached icon into strPath under the same GUID-based name, overwriting a file
        /// already there; returns false when no icon file exists or the copy throws.
        /// </summary>
        public bool SaveIcon(string strPath)
        {
            try
            {
                string oldIconFile = GetIconFileName();
                string newIconFileName = InternalName.ToString() + ".ico";
                string newIconFile = System.IO.Path.Combine(strPath, newIconFileName);

                if (System.IO.File.Exists(oldIconFile))
                {
                    System.IO.File.Copy(oldIconFile, newIconFile, true);
                    return (true);
                }
                else
                {
                    return (false);
                }
            }
            catch
            {
                return (false);
            }
        }
        #endregion //ISimpleObjectConversion Members
        #region Key
        public static string GetKeyFromClient(CCServerProxies.Content.CategoryIcon obj)
        {
            return GetKeyFromClient(obj.InternalName);
        }
        public static string GetKeyFromClient(Guid internalName)
        {
            return internalName.ToString();
        }
        #endregion Key
        #region ISimpleObjectConversion Members
        public bool ToClient(out CCServerProxies.Content.CategoryIcon icon)
        {
            // indicate interest
            this.OnVisit();
            icon = null;
            // STAT_ALL covers every state bit, so an icon only counts as loaded after FromClient has
            // set all of them.
            if (!HasState(STAT_ALL) || IsRefreshRequired)
                return false;
            byte[] bIcon;
            if (!LoadIcon(out bIcon))
                return (false);
            icon = new CCServerProxies.Content.CategoryIcon();
            // An empty icon file stands for a category without an icon: Id -1, as the provider answers.
            icon.Id = bIcon.Length == 0 ? -1 : Id;
            icon.InternalName = InternalName;
            icon.Icon = bIcon;
            return true;
        }
        public void FromClient(CCServerProxies.Content.CategoryIcon icon)
        {
            // indicate interest
            this.OnVisit();
            BeginUpdate();
            // A null icon or an Id of zero or less writes no file and keeps the old Id and name,
            // yet the entry is still marked loaded, so ToClient then depends on whatever file
            // already exists.
            if (icon != null && icon.Id > 0)
            {
                SaveIcon(icon.Icon);
                Id = icon.Id;
                InternalName = icon.InternalName; 
            }
            SetState(STAT_ALL);
            IsRefreshRequired = false;
            EndUpdate();
        }
        public bool IsIconValid(CCServerProxies.Content.CategoryIcon icon)
        {
            // indicate interest
            this.OnVisit();
            // Only checks that the file exists, not that it can be read, so this can be true where
            // ToClient returns false.
            return (HasState(STAT_ALL) && !IsRefreshRequired && File.Exists(GetIconFileName()));
        }
        #endregion // ISimpleObjectConversion Members
    }
}
