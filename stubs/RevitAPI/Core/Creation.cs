// Stand-in for the Revit API (not Revit's code): the creation factories of a document
// (Document.Create for projects, Document.FamilyCreate for families); each part of the stand-in
// adds the New... members of its own elements.
using System;

namespace Autodesk.Revit.Creation
{
    public partial class ItemFactoryBase
    {
        internal readonly Autodesk.Revit.DB.Document Doc;
        internal ItemFactoryBase(Autodesk.Revit.DB.Document doc) { Doc = doc; }
    }

    public partial class Document : ItemFactoryBase
    {
        internal Document(Autodesk.Revit.DB.Document doc) : base(doc) { }
    }

    public partial class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(Autodesk.Revit.DB.Document doc) : base(doc) { }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Autodesk.Revit.Creation.Document Create =>
            FamilyDoc ? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Create is for project documents.") : new Autodesk.Revit.Creation.Document(this);
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate =>
            FamilyDoc ? new Autodesk.Revit.Creation.FamilyItemFactory(this) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("FamilyCreate is for family documents.");
    }
}
