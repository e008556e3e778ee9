// Stand-in for the Revit API (not Revit's code): the namespaces the add-in imports.
namespace Autodesk.Revit.DB { }
namespace Autodesk.Revit.DB.Architecture { }
namespace Autodesk.Revit.DB.Structure { }
namespace Autodesk.Revit.DB.ExtensibleStorage { }
namespace Autodesk.Revit.DB.Visual { }
namespace Autodesk.Revit.ApplicationServices { }
namespace Autodesk.Revit.Attributes { }
namespace Autodesk.Revit.UI { }
namespace Autodesk.Revit.UI.Events { }
namespace Autodesk.Revit.Exceptions { }
