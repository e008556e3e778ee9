// Stand-in for the Revit API (not Revit's code): appearance assets (rendering assets as trees of
// named properties, with connected assets such as a unified bitmap) and their edit scope.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB.Visual
{
    public abstract partial class AssetProperty
    {
        internal string PropName;
        public string Name => PropName;
    }

    public partial class AssetProperties : AssetProperty
    {
        internal List<AssetProperty> Props = new List<AssetProperty>();
        public int Size => Props.Count;
        public AssetProperty FindByName(string name) => Props.FirstOrDefault(p => p.PropName == name);
        public AssetProperty Get(int index) => Props[index];
    }

    public partial class Asset : AssetProperties
    {
        internal string Schema = "";
        public string AssetName => PropName;
    }

    public partial class AssetPropertyString : AssetProperty
    {
        internal string V = "";
        [NonSerialized] internal AppearanceAssetEditScope Scope;
        public string Value
        {
            get => V;
            set
            {
                if (Scope == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The asset is not being edited.");
                V = value ?? "";
            }
        }
    }

    public partial class AssetPropertyDistance : AssetProperty
    {
        internal double V;
        internal string Unit = UnitTypeId.Inches.TypeId;
        [NonSerialized] internal AppearanceAssetEditScope Scope;
        public ForgeTypeId GetUnitTypeId() => new ForgeTypeId(Unit);
        public double Value
        {
            get => V;
            set
            {
                if (Scope == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The asset is not being edited.");
                V = value;
            }
        }
    }

    public partial class AssetPropertyDoubleArray4d : AssetProperty
    {
        internal double R, G, B, A = 1;
        internal List<Asset> Connected = new List<Asset>();
        [NonSerialized] internal AppearanceAssetEditScope Scope;
        public int NumberOfConnectedProperties => Connected.Count;
        public Asset GetSingleConnectedAsset() => Connected.FirstOrDefault();

        /// <summary>Connects a new asset of the schema (only the unified bitmap's is known here).</summary>
        public void AddConnectedAsset(string schemaId)
        {
            if (Scope == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The asset is not being edited.");
            if (schemaId != "UnifiedBitmapSchema") throw new Autodesk.Revit.Exceptions.ArgumentException($"Unknown asset schema {schemaId}.");
            var bmp = UnifiedBitmap.Make();
            Scope.Bind(bmp);
            Connected.Clear();
            Connected.Add(bmp);
        }
    }

    public static partial class UnifiedBitmap
    {
        public static string UnifiedbitmapBitmap => "unifiedbitmap_Bitmap";
        public static string TextureRealWorldScaleX => "texture_RealWorldScaleX";
        public static string TextureRealWorldScaleY => "texture_RealWorldScaleY";

        internal static Asset Make() => new Asset
        {
            PropName = "UnifiedBitmap", Schema = "UnifiedBitmapSchema",
            Props = new List<AssetProperty>
            {
                new AssetPropertyString { PropName = UnifiedbitmapBitmap },
                new AssetPropertyDistance { PropName = TextureRealWorldScaleX, V = 12 },
                new AssetPropertyDistance { PropName = TextureRealWorldScaleY, V = 12 },
            },
        };
    }

    /// <summary>Hands out an editable copy of an element's asset and writes it back on Commit.</summary>
    public partial class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document _doc;
        private AppearanceAssetElement _element;
        private Asset _editable;
        public AppearanceAssetEditScope(Document document) { _doc = document; }
        public bool IsActive => _editable != null;

        public Asset Start(ElementId assetElementId)
        {
            _doc.RequireTransaction();
            if (IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope is already active.");
            _element = _doc.GetElement(assetElementId) as AppearanceAssetElement
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an appearance asset element.");
            _editable = ModelSerializer.Clone(_element.Rendering);
            Bind(_editable);
            return _editable;
        }

        internal void Bind(AssetProperty p)
        {
            switch (p)
            {
                case AssetPropertyString s: s.Scope = this; break;
                case AssetPropertyDistance d: d.Scope = this; break;
                case AssetPropertyDoubleArray4d c: c.Scope = this; foreach (var a in c.Connected) Bind(a); break;
                case AssetProperties ps: foreach (var x in ps.Props) Bind(x); break;
            }
        }

        /// <summary>
        /// Unlike Revit, where a true updateAssetToLatestVersion upgrades the edited asset to the
        /// latest schema version, this stub ignores the argument and stores a clone of the edited
        /// copy as it is.
        /// </summary>
        public void Commit(bool updateAssetToLatestVersion)
        {
            if (!IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope is not active.");
            _doc.RequireTransaction();
            _element.Rendering = ModelSerializer.Clone(_editable);
            _editable = null;
        }

        public void Cancel() => _editable = null;
        public void Dispose() => _editable = null;
    }
}

namespace Autodesk.Revit.DB
{
    public partial class AppearanceAssetElement : Element
    {
        internal Asset Rendering;
        internal override bool NameMustBeUnique => true;
        public Asset GetRenderingAsset() => ModelSerializer.Clone(Rendering);

        public AppearanceAssetElement Duplicate(string name)
        {
            Doc.RequireTransaction();
            if (Doc.Elements.OfType<AppearanceAssetElement>().Any(a => a.ElementName == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name \"{name}\" is already in use.");
            return Doc.AddElement(new AppearanceAssetElement { ElementName = name, Rendering = ModelSerializer.Clone(Rendering) });
        }

        /// <summary>A generic appearance: a diffuse colour with no texture yet.</summary>
        internal static AppearanceAssetElement Generic(string name) => new AppearanceAssetElement
        {
            ElementName = name,
            Rendering = new Asset
            {
                PropName = name, Schema = "GenericSchema",
                Props = new List<AssetProperty> { new AssetPropertyDoubleArray4d { PropName = "generic_diffuse", R = 0.8, G = 0.8, B = 0.8 } },
            },
        };
    }
}
