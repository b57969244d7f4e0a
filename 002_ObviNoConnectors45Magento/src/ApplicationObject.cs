/*
 * Create returns a new instance; Update and SetFieldValue do nothing, and GetFieldValue returns an
 * empty string for every field name.
 */
using System.CodeDom.Compiler;

namespace ObviNo.Connectors45.Magento {
    public class ApplicationObject {
        #region *** Functions ***
        static public ApplicationObject Create() {
            return new ApplicationObject();
        }

        public void Update() {
        }
        public string GetFieldValue(string field) {
            return string.Empty;
        }
        public void SetFieldValue(string field, object value) {
        }
        #endregion
    }
}
