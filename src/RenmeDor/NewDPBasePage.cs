/*
 * Serves as a base page for pages that work on one data package held in session state. The
 * query-string value datapkgid is the session key of the package; the package's definition, fact
 * view and entities are all reached through it, and each returns null once any earlier step is
 * missing. LoadPackage reads a package from the database, and CloseDialog sends the client script
 * that closes the current dialog.
 */
using System;
using RenmeDor;
using RenmeDor.DataLayer;
using RenmeDor.Essential;
using RenmeDor.UniversalData;
using RenmeDor.UniversalData.Adapter;
using RenmeDor.UniversalData.Common;
using System.Data.OleDb;

public class NewDPBasePage : NewUIBasePage {
    
    #region Properties
    /// <summary>
    /// Empty or missing value makes every property below return null.
    /// </summary>
    protected string DataPackageId {
        get { return Request.QueryString["datapkgid"]; }
    }
    protected RenmeDor.DataLayer.DataPackage CurrentPackage {
        get {
            string pkgId = DataPackageId;
            if (!string.IsNullOrEmpty(pkgId))
                return (DataPackage)Session[pkgId];
            return null;
        }
    }

    protected DataPackageDefV2 CurrentPackageDef {
        get {
            DataPackage pkg = CurrentPackage;
            if (pkg == null) return null;
            // Throws if the package definition is not a DataPackageDefV2.
            return (DataPackageDefV2)pkg.PackageDef;
        }
    }

    protected FactView CurrentFactView {
        get {
            DataPackageDefV2 pkgDef = CurrentPackageDef;
            if (pkgDef == null)
                return null;
            return pkgDef.FactView;
        }
    }

    protected DbEntity CurrentEntity {
        get {
            DataPackageDefV2 pkgDef = CurrentPackageDef;
            if (pkgDef != null) {
                int idx = 0;
                // A missing or non-numeric "entity" value gives null, not index 0.
                if (int.TryParse(Request.QueryString["entity"], out idx)) {
                    return pkgDef.FindEntityByRuntimeIndex(idx);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Resolves "fact" to the fact view, a numeric string to an entity by runtime index, and any
    /// other text to an entity by name, so "3" looks up index 3 and never a name "3".
    /// </summary>
    protected GenericEntity GetEntity(string entity) {
        if (string.IsNullOrEmpty(entity)) return null;
        DataPackageDefV2 pkgDef = CurrentPackageDef;
        if (pkgDef != null) {
            if (entity.Equals("fact"))
                return pkgDef.FactView;
            else {
                int idx = -1;
                if (int.TryParse(entity, out idx)) {
                    DbEntity dbentity = pkgDef.FindEntityByRuntimeIndex(idx);
                    if (dbentity != null) return dbentity;
                } else
                    return pkgDef.FindEntityByName(entity);
            }
        }
        return null;
    }
    
    #endregion


    #region Protactive
    protected void CloseDialog(int delay = 100) {
        // Internet Explorer closes after the given delay in milliseconds; other browsers close at
        // once. Doubled braces survive string.Format as literal braces.
        ExecuteScript(string.Format("if (global.device.internetExplorer) setTimeout(function() {{ client.closeDialog(); }}, {0}); else client.closeDialog();", delay));
    }

    /// <summary>
    /// The caller keeps ownership of the connection; the package only holds a reference to it.
    /// </summary>
    protected DataPackage LoadPackage(OleDbConnection cn, int id) {
        DataPackage pkg = new DataPackage();
        pkg.Connection = cn;
        pkg.Binder = new DeserializationBinder();
        pkg.Id = id;
        pkg.Load();

        return pkg;
    }
    #endregion
}
