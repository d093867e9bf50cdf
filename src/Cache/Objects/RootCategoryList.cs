/*
 * Top of the category tree: it is its own RootCategoryList, so categories added at this level are
 * stamped with it, and it owns the category icon list. Its update brackets wrap the icon list
 * inside its own, opening the icon list last and closing it first.
 */
namespace CCServerProxies.Cache.Objects {
    internal class RootCategoryList : CategoryList {
        
        private CategoryIconList m_categoryIcons;
        
        public RootCategoryList() {
            this.m_rootCategoryList = this;
        }

        public void BeginUpdate() 
        {
            base.BeginUpdate();

            this.CategoryIcons.BeginUpdate();
        }

        public void EndUpdate()
        {
            this.CategoryIcons.EndUpdate();

            base.EndUpdate();
        }

        [CCServerProxies.Cache.Base.CacheXmlFullPath("CatIcons\\\\Icons.xml")]
        public CategoryIconList CategoryIcons {
            get {
                if ((this.m_categoryIcons == null)) {
                    this.InitializeProperty("CategoryIcons", ref this.m_categoryIcons);
                }
                return this.m_categoryIcons;
            }
        }
    }
}
