/*
 * Serves as the base for PACS domain objects. Disposal is left to each subclass, and ToString
 * renders the object as its runtime type name followed by indented JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GardaVia.PacsCmn
{
    public abstract class AccessControlBaseObject: IDisposable
    {
        public abstract void Dispose();

        #region Private Properties
        private AccessControlContext Context { get; set; }
        #endregion

        #region Properties

        private AccessControlBaseObject ObjRef { get; set; }

        public List<IFieldProperty> FieldProperties { get; set; }

        #endregion

        #region Methods...

        private void Validate()
        {

        }

        /// <summary>
        /// Empty hook in the base; derived classes may override it.
        /// </summary>
        public virtual void SetKeyFieldsForNewObject(object newObj)
        {
        }

        /// <summary>
        /// Json.NET serializes public properties only, so the private Context and ObjRef are left
        /// out. FieldProperties appears in the output, as null when it is unset.
        /// </summary>
        public override string ToString()
        {
            string strOut = "Class Name: " + this.GetType().ToString() ;
            strOut += Environment.NewLine;
            strOut += JsonConvert.SerializeObject( this , Formatting.Indented);
            return strOut;
        }

        #endregion


    }
}
