/*
 * Builds Revit family documents from template files, fills them with extruded, parametric or
 * tessellated geometry or with sheet annotations, saves each as an .rfa in a temp folder and loads
 * it into the project document held in _doc. Each public builder first returns any project symbol
 * whose family name already matches, then locates a template through FindTemplate and opens a new
 * family document. It edits that document in one transaction and closes it unsaved in a finally
 * block, whether or not the build succeeded. Failures become lines in the shared _log list and a
 * null result rather than an exception. The _step field carries the current beam step name from
 * ParametricSection into RectBeam's error message, and _described limits Describe to one dump per
 * template name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace Qualeza.RevitAddin;

/// <summary>
/// Extrudes simple building loops into Revit families: boxes, parametric
/// beams, faceted meshes, catalog fixtures and title blocks, each saved and
/// loaded into the project document.
/// </summary>
internal sealed class FamilyFactory
{
    /// <summary>
    /// Project document that receives every loaded family; its Application also opens templates as
    /// new family documents and supplies the template root folder.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Owned by the caller and shared across calls; builders append progress and error lines to it,
    /// indented by two spaces, and never clear it.
    /// </summary>
    private readonly List<string> _log;

    public FamilyFactory(Document doc, List<string> log)
    {
        _doc = doc;
        _log = log;
    }

    /// <summary>
    /// Width wFt runs along X, depth dFt along Y and height hFt along Z, all in feet. For
    /// BoxKind.Beam, dFt is unused and the length comes from the template's end planes. Column kind
    /// additionally stretches the box between levels.
    /// </summary>
    public FamilySymbol? Box(string rft, string familyName, double wFt, double dFt, double hFt, BoxKind kind)
    {
        // The family name is the only cache key: once a family with this name is in the project,
        // later calls return its first matching symbol and ignore the dimensions and kind they
        // pass.
        var existing = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>().FirstOrDefault(s => s.FamilyName == familyName);
        if (existing != null) return existing;

        var template = FindTemplate(rft);
        // FindTemplate hands back a path even when no file was found, so existence has to be
        // checked here before NewFamilyDocument is called.
        if (!File.Exists(template))
        {
            _log.Add("  không có template family " + template);
            return null;
        }

        // Opens an unsaved family document from the template; the finally block below closes it on
        // every path.
        var fam = _doc.Application.NewFamilyDocument(template);
        try
        {
            // Runs before the transaction, so the logged levels, planes, forms and parameters are
            // those of the untouched template.
            Describe(rft, fam);
            using (var tx = new Transaction(fam, "QUALEZA box"))
            {
                tx.Start();
                // Removes any forms the template already carries, so the family holds only the
                // geometry built next.
                foreach (var id in new FilteredElementCollector(fam).OfClass(typeof(GenericForm)).ToElementIds())
                    fam.Delete(id);
                if (kind == BoxKind.Beam)
                    MakeBeam(fam, wFt, hFt);
                else
                {
                    // Rect is centred on the family origin and the extrusion rises from z = 0. For
                    // example, wFt = 2 and dFt = 1 give corners at (±1, ±0.5) and a solid from z =
                    // 0 to z = hFt.
                    var ext = Extrude(fam, Rect(wFt, dFt), Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero), hFt);
                    // LockColumn replaces the extrusion's offsets with level elevations, so for
                    // columns hFt only matters when the template lacks two levels.
                    if (kind == BoxKind.Column) LockColumn(fam, ext);
                }
                tx.Commit();
            }

            // Save to a temp .rfa, then load it into the project document.
            var dir = Path.Combine(Path.GetTempPath(), "qualeza-families");
            // CreateDirectory does nothing when the folder already exists, so repeated builds
            // share one folder.
            Directory.CreateDirectory(dir);
            var rfa = Path.Combine(dir, familyName + ".rfa");
            // Overwriting lets a build with a name used by an earlier run replace that run's file.
            fam.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = true });

            // LoadFamily returns the family now in the project; the first FamilySymbol among its
            // types is returned, or null if it has none.
            return fam.LoadFamily(_doc).GetFamilySymbolIds().Select(id => _doc.GetElement(id))
                .OfType<FamilySymbol>().FirstOrDefault();
        }
        catch (Exception e)
        {
            // Any exception while building, saving or loading ends here as a log line and a null
            // result; the finally block still closes the family document.
            _log.Add($"  LỖI tạo family {familyName}: {e.Message}");
            return null;
        }
        finally
        {
            // Passing false closes without saving again; the .rfa written above stays on disk.
            fam.Close(false);
        }
    }

    /// <summary>
    /// Structural framing family whose section is driven by reference
    /// planes and two dimension parameters: width between the side planes,
    /// depth between top and bottom. Family Types then reads b and h, and
    /// beams of different section sizes share one family.
    /// </summary>
    public FamilySymbol? RectBeam(string familyName, double wFt, double hFt)
    {
        var existing = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>().FirstOrDefault(s => s.FamilyName == familyName);
        if (existing != null) return existing;

        // The template name is fixed here and passed unchanged to Describe, so its diagnostic dump
        // is also keyed once per factory.
        var template = FindTemplate("Metric Structural Framing - Beams and Braces.rft");
        if (!File.Exists(template))
        {
            _log.Add("  không có template family " + template);
            return null;
        }

        var fam = _doc.Application.NewFamilyDocument(template);
        try
        {
            Describe("Metric Structural Framing - Beams and Braces.rft", fam);
            using (var tx = new Transaction(fam, "QUALEZA beam"))
            {
                // Installed before Start, so the preprocessor sees failures raised anywhere in
                // this transaction, including at Commit.
                Quiet(tx);
                tx.Start();
                foreach (var id in new FilteredElementCollector(fam).OfClass(typeof(GenericForm)).ToElementIds())
                    fam.Delete(id);

                // On false the method returns before Commit; the disposed, uncommitted transaction
                // rolls back, and the finally block still closes the document.
                if (!ParametricSection(fam, wFt, hFt)) return null;

                tx.Commit();
            }
            return SaveAndLoad(fam, familyName);
        }
        catch (Exception e)
        {
            // _step holds the name of the last step ParametricSection entered, so the log shows
            // how far the build got before the exception.
            _log.Add($"  LỖI tạo family dầm {familyName} (bước {_step}): {e.Message}");
            return null;
        }
        finally
        {
            fam.Close(false);
        }
    }

    /// <summary>
    /// Builds the section, adds the b and h parameters, locks faces, labels dimensions, binds a
    /// material and tests that the section flexes. It returns false only when the template lacks an
    /// end plane, centre plane, level, plan view or side view. LockFace and Step absorb their own
    /// failures; any other exception propagates to RectBeam's catch.
    /// </summary>
    private bool ParametricSection(Document fam, double wFt, double hFt)
    {
        _step = "mặt phẳng";
        var planes = new FilteredElementCollector(fam).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().ToList();
        // Planes whose normal is within about 8 degrees of X are candidate end planes across the
        // beam axis; they are sorted by origin X so the first is leftmost.
        var xPlanes = planes.Where(p => Math.Abs(p.Normal.X) > 0.99)
            .OrderBy(p => p.GetPlane().Origin.X).ToList();
        // Prefers a plane whose name contains Left, ignoring case, but not Center; the Center test
        // uses a plain case-sensitive Contains. Without a match, the leftmost plane is used.
        var planeL = xPlanes.FirstOrDefault(p => p.Name.Contains("Left", StringComparison.OrdinalIgnoreCase) && !p.Name.Contains("Center")) ?? xPlanes.FirstOrDefault();
        // Mirror of the left search: the last plane named Right, else the rightmost one.
        var planeR = xPlanes.LastOrDefault(p => p.Name.Contains("Right", StringComparison.OrdinalIgnoreCase) && !p.Name.Contains("Center")) ?? xPlanes.LastOrDefault();
        // A plane with its normal along Y and Center in its name serves as the middle reference
        // for the equal-spacing dimension.
        var centreFb = planes.FirstOrDefault(p => Math.Abs(p.Normal.Y) > 0.99 && p.Name.Contains("Center", StringComparison.OrdinalIgnoreCase));

        // The lowest level supplies z0, the top of the section; the beam hangs below it.
        var level = new FilteredElementCollector(fam).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
        var planView = new FilteredElementCollector(fam).OfClass(typeof(ViewPlan)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);
        // The side view must look along X, so its drawing plane shows Y as width and Z as depth,
        // which are the directions the side and bottom planes use.
        var side = new FilteredElementCollector(fam).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => !v.IsTemplate && (v.ViewType == ViewType.Elevation || v.ViewType == ViewType.Section) && Math.Abs(v.ViewDirection.X) > 0.99);
        // Each flag in the log line shows which of the six items the template lacked.
        if (planeL == null || planeR == null || centreFb == null || level == null || planView == null || side == null)
        {
            _log.Add($"  dầm: template thiếu mặt phẳng/view (trái {planeL != null}, phải {planeR != null}, tâm {centreFb != null}, cao độ {level != null}, mặt bằng {planView != null}, mặt bên {side != null})");
            return false;
        }

        // Reuse the template's end planes; if they sit too close, span 10 ft.
        var x1 = planeL.GetPlane().Origin.X;
        var x2 = planeR.GetPlane().Origin.X;
        // Planes closer than half a foot give no usable span. For example, left at 0 and right at
        // 0.2 makes the span 0 to 10.
        if (x2 - x1 < 0.5) x2 = x1 + 10.0;

        var z0 = level.Elevation;
        // Side and bottom planes and the dimension lines are drawn at the X of the side view's
        // origin, so they lie in that view's plane.
        var xs = side.Origin.X;
        // Side and bottom planes are drawn in the side view at its origin.
        var sL = AddPlane("QUALEZA b trái", new XYZ(xs, -wFt / 2, z0 + 1), new XYZ(xs, -wFt / 2, z0 - hFt - 1));
        var sR = AddPlane("QUALEZA b phải", new XYZ(xs, wFt / 2, z0 + 1), new XYZ(xs, wFt / 2, z0 - hFt - 1));
        // A horizontal segment along Y at z0 - hFt, swept along X by AddPlane, gives a plane with
        // its normal along Z at the beam bottom.
        var bot = AddPlane("QUALEZA đáy dầm", new XYZ(xs, -wFt, z0 - hFt), new XYZ(xs, wFt, z0 - hFt));

        // Section rectangle spans the planes' CURRENT positions so the first
        // regenerate is a no-op.
        var pts = new[]
        {
            new XYZ(x1, -wFt / 2, z0 - hFt), new XYZ(x1, wFt / 2, z0 - hFt),
            new XYZ(x1, wFt / 2, z0), new XYZ(x1, -wFt / 2, z0),
        };
        _step = "khối tiết diện";
        // Profile lies in the YZ plane at x1 and is extruded along +X by the span. With x1 = 0 and
        // x2 = 10, the solid runs from 0 to 10.
        var ext = Extrude(fam, Loop(pts), Plane.CreateByNormalAndOrigin(XYZ.BasisX, new XYZ(x1, 0, 0)), x2 - x1);
        // Faces exist for Face and LockFace only after this regenerate.
        fam.Regenerate();

        _step = "tham số";
        var fm = fam.FamilyManager;
        // FamilyManager.Set needs a current type; a template without one gets a type created here.
        if (fm.CurrentType == null) fm.NewType("QUALEZA");
        // Existing b and h parameters in the template are reused; new ones are length type
        // parameters (isInstance false) in the Geometry group.
        var pb = fm.get_Parameter("b") ?? fm.AddParameter("b", GroupTypeId.Geometry, SpecTypeId.Length, false);
        var ph = fm.get_Parameter("h") ?? fm.AddParameter("h", GroupTypeId.Geometry, SpecTypeId.Length, false);
        // Initial values equal the drawn sizes, so labelling the dimensions below moves nothing.
        fm.Set(pb, wFt);
        fm.Set(ph, hFt);

        // Top/bottom/sides/both-ends lock + dimensions labelled to the parameters.
        LockFace(planView, planeL.GetReference(), -XYZ.BasisX);
        LockFace(planView, planeR.GetReference(), XYZ.BasisX);
        LockFace(side, sL.GetReference(), -XYZ.BasisY);
        LockFace(side, sR.GetReference(), XYZ.BasisY);
        LockFace(side, level.GetPlaneReference(), XYZ.BasisZ);
        LockFace(side, bot.GetReference(), -XYZ.BasisZ);

        // Dimension lines are placed half a foot or more above the top, outside the section.
        var zDim = z0 + 0.5;
        // Labelling the side-to-side dimension with b lets a change to b move the side planes, and
        // the faces locked to them follow.
        Step("dim b", () =>
        {
            var rs = new ReferenceArray();
            rs.Append(sL.GetReference());
            rs.Append(sR.GetReference());
            var dimB = fam.FamilyCreate.NewDimension(side,
                Line.CreateBound(new XYZ(xs, -wFt, zDim), new XYZ(xs, wFt, zDim)), rs);
            dimB.FamilyLabel = pb;
        });
        // The equality constraint on left–centre–right keeps the section centred on the centre
        // plane as b changes.
        Step("dim chia đều", () =>
        {
            var rm = new ReferenceArray();
            rm.Append(sL.GetReference());
            rm.Append(centreFb.GetReference());
            rm.Append(sR.GetReference());
            var dimM = fam.FamilyCreate.NewDimension(side,
                Line.CreateBound(new XYZ(xs, -wFt, zDim + 0.3), new XYZ(xs, wFt, zDim + 0.3)), rm);
            dimM.AreSegmentsEqual = true;
        });
        // The depth dimension runs from the level plane down to the bottom plane, half a foot
        // beside the section, and is labelled with h.
        Step("dim h", () =>
        {
            var rv = new ReferenceArray();
            rv.Append(level.GetPlaneReference());
            rv.Append(bot.GetReference());
            var dimH = fam.FamilyCreate.NewDimension(side,
                Line.CreateBound(new XYZ(xs, wFt / 2 + 0.5, z0), new XYZ(xs, wFt / 2 + 0.5, z0 - hFt)), rv);
            dimH.FamilyLabel = ph;
        });

        // Bind the extrusion's material to Structural Material, each attempt in
        // its own sub-step so a failure here cannot undo the section locks.
        // Falls back to a writable material parameter of our own.
        var extMat = ext.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
        // The && short-circuit runs the step only when extMat exists; a throw inside the lambda
        // makes Step roll back and return false.
        var materialBound = extMat != null && Step("vật liệu kết cấu", () =>
        {
            // Looks up Structural Material first by built-in parameter, then by name, and throws
            // to fail the step when neither exists.
            var sm = fm.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)
                ?? fm.Parameters.Cast<FamilyParameter>().FirstOrDefault(p => p.Definition.Name == "Structural Material")
                ?? throw new InvalidOperationException("không có tham số Structural Material");
            fm.AssociateElementParameterToFamilyParameter(extMat, sm);
        });
        // The fallback is tried only after the Structural Material binding failed.
        if (!materialBound && extMat != null)
            materialBound = Step("vật liệu dầm", () =>
            {
                // Reuses the fallback parameter if the template already has it, otherwise adds a
                // material type parameter in the Materials group.
                var beamMat = fm.get_Parameter(BeamMaterialParam)
                    ?? fm.AddParameter(BeamMaterialParam, GroupTypeId.Materials, SpecTypeId.Reference.Material, false);
                fm.AssociateElementParameterToFamilyParameter(extMat, beamMat);
            });
        if (!materialBound) _log.Add("  dầm: LỖI không gắn được tham số vật liệu");

        // The test: if b and h really drive the section, 1.5x then 1x brings
        // back the same box. A family that ignored them would stay frozen.
        _step = "đặt b, h";
        // Values are re-applied and regenerated after the labels and locks, so the test starts
        // from the drawn size.
        fm.Set(pb, wFt);
        fm.Set(ph, hFt);
        fam.Regenerate();
        var flexes = false;
        // Scales both parameters by 1.5 and measures the extrusion's box. With wFt = 0.8 and hFt =
        // 1.5, the Y extent must be 1.2 and the Z extent 2.25, each within 1e-4 ft.
        Step("thử co giãn", () =>
        {
            fm.Set(pb, wFt * 1.5);
            fm.Set(ph, hFt * 1.5);
            fam.Regenerate();
            // Passing null asks for the element's model bounding box rather than one for a view.
            var bb = ext.get_BoundingBox(null);
            flexes = bb != null && Math.Abs((bb.Max.Y - bb.Min.Y) - wFt * 1.5) < 1e-4
                && Math.Abs((bb.Max.Z - bb.Min.Z) - hFt * 1.5) < 1e-4;
        });
        // Restores the original values whether or not the test step succeeded or was rolled back.
        fm.Set(pb, wFt);
        fm.Set(ph, hFt);
        fam.Regenerate();
        _log.Add($"  dầm: family tham số b, h {(flexes ? "co giãn đúng" : "LỖI: tiết diện không theo b, h")}");
        // A section that fails to flex still counts as success; the result is only reported in the
        // log line above.
        return true;

        ReferencePlane AddPlane(string name, XYZ a, XYZ b)
        {
            // Makes a plane through segment a–b that also contains the X direction, drawn in the
            // side view.
            var p = fam.FamilyCreate.NewReferencePlane(a, b, XYZ.BasisX, side);
            p.Name = name;
            return p;
        }

        void LockFace(View v, Reference plane, XYZ normal)
        {
            // Sets _step so an exception outside the try, such as from Face, names the face being
            // locked in RectBeam's log line.
            _step = "khoá mặt " + normal;
            var face = Face(ext, normal);
            // No face with that outward normal means nothing is locked and nothing is logged.
            if (face == null) return;
            using var sub = new SubTransaction(fam);
            sub.Start();
            try
            {
                fam.FamilyCreate.NewAlignment(v, plane, face.Reference);
                // Regenerating inside the sub-transaction means an alignment that cannot be solved
                // is rolled back alone, leaving earlier locks in place.
                fam.Regenerate();
                sub.Commit();
            }
#pragma warning disable CA1031 // any lock failure is a log line, not a dead family
            catch (Exception e)
            {
                sub.RollBack();
                _log.Add($"  dầm: không khoá được mặt {normal} ({e.Message})");
            }
#pragma warning restore CA1031
        }

        // Steps that must never take down a family that already carries its
        // geometry: each failure becomes a log line and the family ships,
        // locked as far as it got.
        bool Step(string name, System.Action act)
        {
            // Returns true only when the action and the regenerate that follows both succeed;
            // otherwise the sub-transaction rolls back just this step's changes.
            _step = name;
            using var sub = new SubTransaction(fam);
            sub.Start();
            try
            {
                act();
                // Regenerating inside the try means a change that breaks regeneration is undone
                // together with the step that made it.
                fam.Regenerate();
                sub.Commit();
                return true;
            }
#pragma warning disable CA1031 // a step is expendable; the caller reports what stuck
            catch (Exception e)
            {
                sub.RollBack();
                _log.Add($"  dầm: bỏ bước {name} ({e.Message})");
                return false;
            }
#pragma warning restore CA1031
        }
    }

    /// <summary>
    /// Faceted mass as a Generic Model family. Each connected part of each
    /// material face is built as a true solid; a part that won't close falls
    /// back to a mesh shape. An optional plan symbol is drawn as symbolic lines.
    /// </summary>
    public FamilySymbol? Mesh(string rft, string familyName, RevitShape body, IReadOnlyDictionary<string, RevitBuildingMaterial> materials, List<List<double[]>>? planSymbolMm = null)
    {
        var existing = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>().FirstOrDefault(s => s.FamilyName == familyName);
        if (existing != null) return existing;

        var template = FindTemplate(rft);
        if (!File.Exists(template))
        {
            _log.Add("  không có template family " + template);
            return null;
        }

        var fam = _doc.Application.NewFamilyDocument(template);
        try
        {
            Describe(rft, fam);
            // Counts solid parts, mesh fallback parts, parts neither builder could make,
            // and plan symbol lines, all reported in one log line.
            var solids = 0;
            var meshes = 0;
            var skipped = 0;
            var planned = 0;
            // Collects the free-form solids so PlanSymbol can hide them in Top and Bottom views.
            var forms = new List<GenericForm>();
            using (var tx = new Transaction(fam, "QUALEZA mesh"))
            {
                Quiet(tx);
                tx.Start();
                foreach (var id in new FilteredElementCollector(fam).OfClass(typeof(GenericForm)).ToElementIds())
                    fam.Delete(id);

                // Vertices arrive in millimetres and are divided by 304.8 to get feet; 3048 mm
                // becomes 10 ft.
                var all = body.VerticesMm.Select(v => new XYZ(v[0] / 304.8, v[1] / 304.8, v[2] / 304.8)).ToList();
                foreach (var face in body.Faces)
                {
                    // Each face's material is looked up or created in the family document before
                    // its parts are built.
                    var matId = FamilyMaterial(fam, materials, face.MaterialId);
                    // Parts splits a face's polygons into connected groups, so each group is built
                    // and counted separately.
                    foreach (var part in Parts(all, face.Polygons))
                    {
                        // Each part is tried as a solid first and then as a mesh. Mesh parts are
                        // DirectShapes, not collected in forms, so they are not hidden in plan.
                        if (SolidPart(fam, all, part, matId, forms)) solids++;
                        else if (MeshPart(fam, all, part, matId)) meshes++;
                        else skipped++;
                    }
                }
                // Drawn after all geometry so that every solid is in forms when visibility is
                // changed.
                planned = PlanSymbol(fam, planSymbolMm, forms);
                tx.Commit();
            }

            // Logged before the empty check, so a family with no geometry still reports its
            // counts.
            _log.Add($"  {familyName}: {solids} khối đặc, {meshes} khối lưới, {planned} nét ký hiệu mặt bằng{(skipped > 0 ? $", LỖI: {skipped} phần không dựng được" : "")}");
            // When no part could be built, nothing is saved or loaded.
            if (solids + meshes == 0) return null;
            return SaveAndLoad(fam, familyName);
        }
        catch (Exception e)
        {
            _log.Add($"  LỖI tạo family {familyName}: {e.Message}");
            return null;
        }
        finally
        {
            fam.Close(false);
        }
    }

    /// <summary>Vector floor-plan symbol in family units: symbolic lines on the
    /// family's XY plane. Once any line is drawn, the solid forms are hidden in
    /// Top/Bottom views so only the symbol shows in plan.</summary>
    private static int PlanSymbol(Document fam, List<List<double[]>>? planSymbolMm, List<GenericForm> forms)
    {
        // Each inner list is a polyline in millimetres whose consecutive points are joined; it is
        // not closed automatically, and a single point draws nothing.
        if (planSymbolMm == null || planSymbolMm.Count == 0) return 0;
        var n = 0;
        // XY plane at the family's own origin.
        var cs = SketchPlane.Create(fam, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
        foreach (var poly in planSymbolMm)
        {
            for (var i = 1; i < poly.Count; i++)
            {
                var a = new XYZ(poly[i - 1][0] / 304.8, poly[i - 1][1] / 304.8, 0);
                var b = new XYZ(poly[i][0] / 304.8, poly[i][1] / 304.8, 0);
                // Segments shorter than 0.003 ft, about 0.9 mm, are skipped rather than attempted.
                if (a.DistanceTo(b) < 0.003) continue;
                // Each segment is tried on its own; one that fails is dropped without being
                // counted or logged.
                try { fam.FamilyCreate.NewSymbolicCurve(Line.CreateBound(a, b), cs); n++; }
                catch { }
            }
        }
        if (n > 0)
        {
            // The symbol is the plan picture; the bodies must not also draw in Top/Bottom.
            foreach (var f in forms)
            {
                // Only the Top/Bottom flag is switched off; the other visibility settings of a new
                // Model visibility object stay as they are.
                var v = new FamilyElementVisibility(FamilyElementVisibilityType.Model) { IsShownInTopBottom = false };
                f.SetVisibility(v);
            }
        }
        return n;
    }

    /// <summary>
    /// Catalog family by the converter's fixture kind, true silhouette,
    /// built from FixtureShapes solids.
    /// Returns null when the kind has no shape or the body can't be made -
    /// the caller falls back to a box.
    /// </summary>
    public FamilySymbol? Shaped(string rft, string familyName, string kind, double wMm, double dMm, double hMm,
        string materialId, IReadOnlyDictionary<string, RevitBuildingMaterial> materials,
        List<List<double[]>>? planSymbolMm)
    {
        var existing = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>().FirstOrDefault(s => s.FamilyName == familyName);
        // The cache check comes first, so an existing family is returned without asking
        // FixtureShapes for a shape.
        if (existing != null) return existing;

        // An unknown kind gives null before any template is opened; a missing template also
        // returns null, without a log line.
        var solids = FixtureShapes.For(kind, wMm, dMm, hMm);
        if (solids == null) return null;
        var template = FindTemplate(rft);
        if (!File.Exists(template)) return null;

        var fam = _doc.Application.NewFamilyDocument(template);
        try
        {
            Describe(rft, fam);
            var forms = new List<GenericForm>();
            int planned;
            using (var tx = new Transaction(fam, "QUALEZA fixture"))
            {
                Quiet(tx);
                tx.Start();
                foreach (var id in new FilteredElementCollector(fam).OfClass(typeof(GenericForm)).ToElementIds())
                    fam.Delete(id);
                // All solids of a fixture share one material.
                var matId = FamilyMaterial(fam, materials, materialId);
                foreach (var s in solids)
                {
                    // Solids with near-zero volume are skipped rather than turned into forms.
                    if (s.Volume <= 1e-9) continue;
                    var form = FreeFormElement.Create(fam, s);
                    if (matId != ElementId.InvalidElementId)
                        form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.Set(matId);
                    forms.Add(form);
                }
                planned = PlanSymbol(fam, planSymbolMm, forms);
                tx.Commit();
            }

            _log.Add($"  {familyName}: dáng thật ({kind}) {forms.Count} khối, {planned} nét ký hiệu mặt bằng");
            // A shape whose solids were all skipped returns null and is neither saved nor loaded.
            return forms.Count == 0 ? null : SaveAndLoad(fam, familyName);
        }
        catch (Exception e)
        {
            // The message states that the box shape will be used instead.
            _log.Add($"  {familyName}: không dựng được dáng thật ({e.Message}), dùng hình QUALEZA");
            return null;
        }
        finally
        {
            fam.Close(false);
        }
    }

    /// <summary>Groups a geometry node's polygons by shared vertices, so one
    /// sphere becomes one solid instead of one per longitude band.</summary>
    private static List<List<int[]>> Parts(List<XYZ> verts, List<int[]> polys)
    {
        // Weld coincident vertices first: connectivity needs to cross where the
        // mesh author placed a vertex twice. Positions are rounded to 0.01 mm.
        var weld = new Dictionary<(long, long, long), int>();
        // Gives each rounded position a dense id in order of first appearance; later vertices at
        // the same position reuse it. For example, vertices 4 and 9 both at the origin both map to
        // 0.
        int Q(int v) =>
            weld.TryGetValue(KeyOf(v), out var q)
                ? q
                : weld[KeyOf(v)] = weld.Count;
        // Materialised with ToList so every vertex is welded before the union-find array is sized
        // by weld.Count.
        var keys = polys.Select(p => p.Select(Q).ToArray()).ToList();

        // Union-find over welded ids, each starting as its own root.
        var parent = Enumerable.Range(0, weld.Count).ToArray();
        // Path halving: each visited node is pointed at its grandparent, keeping later finds
        // short.
        int Find(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
        // Unites every vertex of a polygon with its first vertex, so polygons sharing any welded
        // vertex end up under one root.
        foreach (var k in keys)
            for (var i = 1; i < k.Length; i++) parent[Find(k[i])] = Find(k[0]);
        (long, long, long) KeyOf(int v)
        {
            var p = verts[v];
            // Feet times 30480 (304.8 × 100) gives hundredths of a millimetre before rounding to a
            // long.
            return ((long)Math.Round(p.X * 30480), (long)Math.Round(p.Y * 30480), (long)Math.Round(p.Z * 30480));
        }

        // Polygons are grouped by the root of their first vertex; empty polygons fall into a group
        // keyed -1. GroupBy keeps groups in order of first appearance.
        return polys.Select((p, i) => (p, r: keys[i].Length > 0 ? Find(keys[i][0]) : -1))
            .GroupBy(x => x.r).Select(g => g.Select(x => x.p).ToList()).ToList();
    }

    private static void AddFaces(TessellatedShapeBuilder b, List<XYZ> verts, List<int[]> polys, ElementId matId)
    {
        foreach (var p in polys)
        {
            // Drop any vertex that repeats the previous one, and a closing
            // vertex that repeats the first.
            var ring = new List<XYZ>(p.Length);
            foreach (var idx in p)
            {
                var v = verts[idx];
                // Consecutive duplicates collapse, so the ring [a, a, b, c, a] becomes a, b, c
                // once the closing repeat below is removed.
                if (ring.Count == 0 || !ring[ring.Count - 1].IsAlmostEqualTo(v)) ring.Add(v);
            }
            if (ring.Count > 1 && ring[0].IsAlmostEqualTo(ring[ring.Count - 1])) ring.RemoveAt(ring.Count - 1);
            // Rings with fewer than three distinct points are skipped rather than passed to the
            // builder.
            if (ring.Count < 3) continue;
            // Material id may be InvalidElementId when the face had no known material.
            b.AddFace(new TessellatedFace(ring, matId));
        }
    }

    /// <summary>
    /// One part as a true solid; false when the builder can't close it.
    /// </summary>
    private bool SolidPart(Document fam, List<XYZ> verts, List<int[]> polys, ElementId matId, List<GenericForm> forms)
    {
        try
        {
            // Abort as fallback makes the builder produce nothing instead of degrading to a mesh,
            // so the outcome check below decides success.
            var b = new TessellatedShapeBuilder
            {
                Target = TessellatedShapeBuilderTarget.Solid,
                Fallback = TessellatedShapeBuilderFallback.Abort,
            };
            // true marks the face set as a closed solid.
            b.OpenConnectedFaceSet(true);
            AddFaces(b, verts, polys, matId);
            b.CloseConnectedFaceSet();
            b.Build();
            var res = b.GetBuildResult();
            // Any outcome other than Solid hands the part to MeshPart.
            if (res.Outcome != TessellatedShapeBuilderOutcome.Solid) return false;
            bool any = false;
            foreach (var g in res.GetGeometricalObjects())
            {
                if (g is not Solid s || s.Volume <= 1e-9) continue;
                // FreeFormElement, not DirectShape, so the solid is a family form.
                var form = FreeFormElement.Create(fam, s);
                forms.Add(form);
                if (matId != ElementId.InvalidElementId)
                    form.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.Set(matId);
                any = true;
            }
            // False when no solid with volume came out, so the caller tries the mesh route.
            return any;
        }
        catch
        {
            // Failures here are not logged; MeshPart logs its own.
            return false;
        }
    }

    private bool MeshPart(Document fam, List<XYZ> verts, List<int[]> polys, ElementId matId)
    {
        try
        {
            var b = new TessellatedShapeBuilder
            {
                Target = TessellatedShapeBuilderTarget.Mesh,
                Fallback = TessellatedShapeBuilderFallback.Salvage,
            };
            // false: the faces need not enclose a volume.
            b.OpenConnectedFaceSet(false);
            AddFaces(b, verts, polys, matId);
            b.CloseConnectedFaceSet();
            b.Build();
            var geom = b.GetBuildResult().GetGeometricalObjects();
            if (geom.Count == 0) return false;
            // A DirectShape in Generic Model category carries the geometry; materials come only
            // from the per-face ids.
            DirectShape.CreateElement(fam, new ElementId(BuiltInCategory.OST_GenericModel)).SetShape(geom);
            return true;
        }
        catch (Exception e)
        {
            _log.Add("  khối lưới trong family: " + e.Message);
            return false;
        }
    }

    private static ElementId FamilyMaterial(Document fam, IReadOnlyDictionary<string, RevitBuildingMaterial> materials, string? id)
    {
        // A null, empty or unknown id yields InvalidElementId, which callers treat as "leave the
        // material unset".
        if (string.IsNullOrEmpty(id) || !materials.TryGetValue(id, out var m)) return ElementId.InvalidElementId;
        // Blank names fall back to the id, which also becomes the key for reuse below.
        var name = string.IsNullOrWhiteSpace(m.Name) ? id : m.Name;
        var existing = new FilteredElementCollector(fam).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(x => x.Name == name);
        // A material with that name already in the family is reused as is, without updating its
        // colour or transparency.
        if (existing != null) return existing.Id;
        var mat = (Material)fam.GetElement(Material.Create(fam, name));
        // The first three entries of ColorRgb are cast to bytes as red, green and blue.
        mat.Color = new Color((byte)m.ColorRgb[0], (byte)m.ColorRgb[1], (byte)m.ColorRgb[2]);
        mat.Transparency = m.TransparencyPct;
        return mat.Id;
    }

    /// <summary>Save the finished family, load it into the project, and return
    /// the first symbol. Shared tail of the builders.</summary>
    private FamilySymbol? SaveAndLoad(Document fam, string familyName)
    {
        var dir = Path.Combine(Path.GetTempPath(), "qualeza-families");
        Directory.CreateDirectory(dir);
        var rfa = Path.Combine(dir, familyName + ".rfa");
        // Files are named by family name alone, so two builds with one name overwrite each other's
        // file.
        fam.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = true });
        return fam.LoadFamily(_doc).GetFamilySymbolIds().Select(id => _doc.GetElement(id))
            .OfType<FamilySymbol>().FirstOrDefault();
    }

    /// <summary>
    /// Routes the transaction's failures through QuietFailures, which reports
    /// them to the log.
    /// </summary>
    private void Quiet(Transaction tx)
    {
        // Changes to the options take effect only once they are set back on the transaction.
        var options = tx.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new QuietFailures(_log));
        tx.SetFailureHandlingOptions(options);
    }

    /// <summary>
    /// Template path by file name: the template root first, then the English
    /// folders and every subfolder, then a deep search preferring metric.
    /// </summary>
    private string FindTemplate(string rft)
    {
        var root = _doc.Application.FamilyTemplatePath;
        var direct = Path.Combine(root, rft);
        // When the root folder is missing, the direct path is returned anyway and the caller's
        // existence check fails.
        if (File.Exists(direct) || !Directory.Exists(root)) return direct;
        // English and English-Imperial come first, then every immediate subfolder, so those two
        // may be checked twice.
        foreach (var dir in new[] { "English", "English-Imperial" }.Select(d => Path.Combine(root, d))
            .Concat(Directory.GetDirectories(root)))
        {
            var candidate = Path.Combine(dir, rft);
            if (File.Exists(candidate)) return candidate;
        }
        // A recursive search sorts paths containing Imperial after the others; OrderBy is stable,
        // so order within each group follows enumeration.
        return Directory.EnumerateFiles(root, rft, SearchOption.AllDirectories)
            .OrderBy(f => f.Contains("Imperial", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .FirstOrDefault() ?? direct;
    }

    /// <summary>
    /// Paper widths in mm of Revit's line weight pens 1 to 16.
    /// </summary>
    private static readonly double[] PenMm = { 0.10, 0.18, 0.25, 0.35, 0.50, 0.70, 1.00, 1.40, 2.00, 2.80, 4.00, 5.00, 6.00, 7.00, 8.00, 10.00 };

    /// <summary>Plan point in feet from a millimetre pair; Z is zero.</summary>
    internal static XYZ PlanPoint(double[] mm) => new(mm[0] / 304.8, mm[1] / 304.8, 0);

    /// <summary>
    /// Picks the pen whose width is closest by ratio, comparing absolute logarithms. For 0.3 mm,
    /// log(0.25/0.3) ≈ -0.18 and log(0.35/0.3) ≈ 0.15, so pen 4 (0.35 mm) wins. The width must be
    /// positive.
    /// </summary>
    private static int NearestPen(double mm)
    {
        var best = 0;
        for (int i = 1; i < PenMm.Length; i++)
            if (Math.Abs(Math.Log(PenMm[i] / mm)) < Math.Abs(Math.Log(PenMm[best] / mm))) best = i;
        return best + 1;
    }

    /// <summary>
    /// Title block family for a sheet: a frame plus the detail lines, arcs,
    /// solid filled regions and text notes of the sheet's annotations. Text
    /// gets one type per font, weight and height. Filled regions bind a solid
    /// filled region type only; pattern-filled areas are left out.
    /// </summary>
    public FamilySymbol? TitleBlock(string familyName, string paper, double wMm, double hMm, RevitViewAnnotations content)
    {
        // Unlike the other builders, the cache check is limited to title block symbols.
        var existing = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilySymbol>()
            .FirstOrDefault(s => s.FamilyName == familyName);
        if (existing != null) return existing;

        // The paper name picks the template, for example paper A3 looks for "A3 metric.rft";
        // otherwise the generic New Size template is used.
        var template = FindTemplate(paper + " metric.rft");
        if (!File.Exists(template)) template = FindTemplate("New Size metric.rft");
        if (!File.Exists(template))
        {
            _log.Add($"  không có template khung tên {paper} metric.rft");
            return null;
        }

        var fam = _doc.Application.NewFamilyDocument(template);
        try
        {
            using (var tx = new Transaction(fam, "QUALEZA khung tên"))
            {
                tx.Start();
                // First throws when the template has no usable view; the catch below turns that
                // into a log line and null.
                var view = new FilteredElementCollector(fam).OfClass(typeof(View)).Cast<View>()
                    .First(v => !v.IsTemplate && v.ViewType != ViewType.ProjectBrowser);
                // Clears the template's drawn lines; lines that refuse deletion stay in place.
                foreach (var id in new FilteredElementCollector(fam).OfClass(typeof(CurveElement)).ToElementIds())
#pragma warning disable CA1031 // some are locked; nothing the template was not already drawing
                    try { fam.Delete(id); } catch (Exception) { }
#pragma warning restore CA1031
                var tbCat = fam.OwnerFamily.FamilyCategory;
                var styles = new Dictionary<int, GraphicsStyle>();
                // One line style per pen, cached in styles. The sub-category is named by pen
                // width, for example 0.35 mm, reused when present and given that pen's projection
                // weight. Widths of zero or less return null and keep the default style.
                GraphicsStyle? NearestStyle(double mm)
                {
                    if (mm <= 0) return null;
                    var pen = NearestPen(mm);
                    if (styles.TryGetValue(pen, out var hit)) return hit;
                    var name = $"QUALEZA {PenMm[pen - 1]:0.00} mm";
                    var cat = tbCat.SubCategories.Cast<Category>().FirstOrDefault(c => c.Name == name)
                        ?? fam.Settings.Categories.NewSubcategory(tbCat, name);
                    cat.SetLineWeight(pen, GraphicsStyleType.Projection);
                    return styles[pen] = cat.GetGraphicsStyle(GraphicsStyleType.Projection);
                }
                void PlaceCurve(Curve curve, double mm)
                {
                    var line = fam.FamilyCreate.NewDetailCurve(view, curve);
                    var gs = NearestStyle(mm);
                    if (gs != null) line.LineStyle = gs;
                }
                void PlaceLine(XYZ a, XYZ b, double mm)
                {
                    // Lines shorter than 0.0001 ft are dropped before Line.CreateBound is called.
                    if (a.DistanceTo(b) <= 0.0001) return;
                    PlaceCurve(Line.CreateBound(a, b), mm);
                }

                // A 0.1 mm frame maps to pen 1.
                const double frameMm = 0.1;
                // The sheet frame has its lower-left corner at the origin and is wMm by hMm,
                // converted to feet.
                var corners = new[]
                {
                    new XYZ(0, 0, 0), new XYZ(wMm / 304.8, 0, 0), new XYZ(wMm / 304.8, hMm / 304.8, 0), new XYZ(0, hMm / 304.8, 0),
                };
                // The modulo joins the last corner back to the first, closing the frame.
                for (int i = 0; i < 4; i++) PlaceLine(corners[i], corners[(i + 1) % 4], frameMm);
                foreach (var l in content.DetailLines)
                    PlaceLine(P(l.StartMm), P(l.EndMm), l.WeightMm);
                foreach (var a in content.DetailArcs)
                {
                    // The end angle is raised above the start by whole turns. For example, start
                    // 5.5 and end 0.5 become 5.5 to 6.78 rad, sweeping through zero.
                    var end = a.EndAngleRad;
                    while (end <= a.StartAngleRad) end += Math.PI * 2;
                    // Arcs with radius of 0.01 mm or less are skipped.
                    if (a.RadiusMm > 0.01)
                        PlaceCurve(Arc.Create(P(a.CenterMm), a.RadiusMm / 304.8,
                            a.StartAngleRad, end, XYZ.BasisX, XYZ.BasisY), a.WeightMm);
                }

                // Filled regions need a filled REGION TYPE; one solid type binds
                // to every solid area.
                var solid = new FilteredElementCollector(fam).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>()
                    .FirstOrDefault(t => fam.GetElement(t.ForegroundPatternId) is FillPatternElement fp && fp.GetFillPattern().IsSolidFill);
                // Pattern-filled regions are excluded here.
                foreach (var f in content.FilledRegions.Where(f => f.IsSolid && solid != null))
                {
                    var loops = new List<CurveLoop>();
                    // Loops with fewer than three points are skipped; edges shorter than 0.0001 ft
                    // are left out, and the modulo adds the closing edge.
                    foreach (var pts in f.LoopsMm.Where(l => l.Count >= 3))
                    {
                        var xyz = pts.Select(P).ToList();
                        var loop = new CurveLoop();
                        for (int i = 0; i < xyz.Count; i++)
                            if (xyz[i].DistanceTo(xyz[(i + 1) % xyz.Count]) > 0.0001)
                                loop.Append(Line.CreateBound(xyz[i], xyz[(i + 1) % xyz.Count]));
                        loops.Add(loop);
                    }
                    // Regions with no usable loop are not created.
                    if (loops.Count > 0)
                        FilledRegion.Create(fam, solid!.Id, view.Id, loops);
                }

                // Authored text, not the sheet's generic stand-in. One text type
                // per distinct (font, weight, height); one note per authored line.
                var byStyle = new Dictionary<string, ElementId>();
                // The first text type in the template is the base copied for every new style;
                // First throws if the template has none.
                var labelBase = new FilteredElementCollector(fam).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().First();
                foreach (var note in content.TextNotes.Where(t => !string.IsNullOrWhiteSpace(t.Text)))
                {
                    var (family, bold) = ParseFont(note.Font);
                    // A missing or non-positive height defaults to 2.5 mm.
                    var heightMm = note.PaperHeightMm > 0 ? note.PaperHeightMm : 2.5;
                    // The label is both the cache key and the new type's name; the height prints
                    // with up to two decimals, so 2.50 becomes 2.5.
                    var label = $"QUALEZA {family}{(bold ? " đậm" : "")} {heightMm:0.##}mm";
                    if (!byStyle.TryGetValue(label, out var typeId))
                    {
                        var t = (TextNoteType)labelBase.Duplicate(label);
                        // Height is stored in feet; the pen is fixed at 1 and the bold flag is
                        // stored as 1 or 0.
                        t.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(heightMm / 304.8);
                        t.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(family);
                        t.get_Parameter(BuiltInParameter.LINE_PEN)?.Set(1);
                        t.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.Set(bold ? 1 : 0);
                        byStyle[label] = typeId = t.Id;
                    }
                    var opts = new TextNoteOptions(typeId)
                    {
                        HorizontalAlignment = note.HAlign switch
                        { 1 => HorizontalTextAlignment.Center, 2 => HorizontalTextAlignment.Right, _ => HorizontalTextAlignment.Left },
                        VerticalAlignment = note.VAlign switch
                        { 1 => VerticalTextAlignment.Middle, 2 => VerticalTextAlignment.Bottom, _ => VerticalTextAlignment.Top },
                        Rotation = note.RotationDeg * Math.PI / 180.0,
                    };
                    TextNote.Create(fam, view.Id, P(note.OriginMm), note.Text, opts);
                }
                tx.Commit();
            }

            var dir = Path.Combine(Path.GetTempPath(), "qualeza-families");
            Directory.CreateDirectory(dir);
            // Splitting on invalid file name characters and concatenating the pieces removes those
            // characters from the file name only.
            var rfa = Path.Combine(dir, string.Concat(familyName.Split(Path.GetInvalidFileNameChars())) + ".rfa");
            fam.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = true });
            var loaded = fam.LoadFamily(_doc);
            using (var rename = new Transaction(_doc, "QUALEZA khung tên"))
            {
                rename.Start();
                loaded.Name = familyName; // one symbol per published id, never a source name
                rename.Commit();
            }
            return loaded.GetFamilySymbolIds().Select(id => _doc.GetElement(id))
                .OfType<FamilySymbol>().FirstOrDefault();
        }
        catch (Exception e)
        {
            _log.Add($"  LỖI tạo khung tên {familyName}: {e.Message}");
            return null;
        }
        finally
        {
            fam.Close(false);
        }

        // Millimetre pair to a plan point in feet at z = 0, the same conversion as PlanPoint.
        XYZ P(double[] mm) => new(mm[0] / 304.8, mm[1] / 304.8, 0);
    }

    /// <summary>
    /// Rectangle centred on the origin at z = 0, listed counter-clockwise.
    /// </summary>
    private static CurveArrArray Rect(double wFt, double dFt)
        => Loop(new[] { new XYZ(-wFt / 2, -dFt / 2, 0), new XYZ(wFt / 2, -dFt / 2, 0), new XYZ(wFt / 2, dFt / 2, 0), new XYZ(-wFt / 2, dFt / 2, 0) });

    /// <summary>
    /// Joins each point to the next and the last back to the first, giving one closed loop in a
    /// single-loop CurveArrArray.
    /// </summary>
    private static CurveArrArray Loop(IList<XYZ> pts)
    {
        var arr = new CurveArray();
        for (var i = 0; i < pts.Count; i++)
            arr.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
        var arrArr = new CurveArrArray();
        arrArr.Append(arr);
        return arrArr;
    }

    private static Extrusion Extrude(Document fam, CurveArrArray profile, Plane plane, double lengthFt)
    {
        // A new sketch plane is created for every extrusion.
        var sketch = SketchPlane.Create(fam, plane);
        // true makes a solid extrusion rather than a void; it runs along the plane normal by
        // lengthFt.
        return fam.FamilyCreate.NewExtrusion(true, profile, sketch, lengthFt);
    }

    private void LockColumn(Document fam, Extrusion ext)
    {
        // Regenerate before reading faces; without two levels and an
        // elevation view, skip the lock rather than fail the whole family.
        fam.Regenerate();
        var levels = new FilteredElementCollector(fam).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).ToList();
        var side = new FilteredElementCollector(fam).OfClass(typeof(View)).Cast<View>()
            .FirstOrDefault(v => v.ViewType == ViewType.Elevation && !v.IsTemplate);
        if (levels.Count < 2 || side == null)
        {
            _log.Add("  cột: template không có 2 cao độ tham chiếu, cột cao cố định");
            return;
        }

        // Offsets are measured from the sketch plane at z = 0, so levels at 0 and 10 ft give a
        // solid from 0 to 10 and replace the requested height.
        ext.StartOffset = levels[0].Elevation;
        ext.EndOffset = levels[levels.Count - 1].Elevation;
        fam.Regenerate();

        var bottom = Face(ext, -XYZ.BasisZ);
        var top = Face(ext, XYZ.BasisZ);
        // Aligning in the elevation view locks the bottom face to the lowest level and the top
        // face to the highest, so the height follows the levels.
        if (bottom != null) fam.FamilyCreate.NewAlignment(side, levels[0].GetPlaneReference(), bottom.Reference);
        if (top != null) fam.FamilyCreate.NewAlignment(side, levels[levels.Count - 1].GetPlaneReference(), top.Reference);
    }

    /// <summary>
    /// Fixed-section beam between the template's end planes, its end faces
    /// aligned to those planes in plan so the length follows the instance.
    /// </summary>
    private void MakeBeam(Document fam, double wFt, double hFt)
    {
        // Here end planes are sorted and placed by BubbleEnd.X, not by plane origin as in
        // ParametricSection.
        var xPlanes = new FilteredElementCollector(fam).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>()
            .Where(p => Math.Abs(p.Normal.X) > 0.99).OrderBy(p => p.BubbleEnd.X).ToList();
        var planeL = xPlanes.FirstOrDefault(p => p.Name.Contains("Left", StringComparison.OrdinalIgnoreCase)) ?? xPlanes.FirstOrDefault();
        var planeR = xPlanes.FirstOrDefault(p => p.Name.Contains("Right", StringComparison.OrdinalIgnoreCase)) ?? xPlanes.LastOrDefault();
        var x1 = planeL?.BubbleEnd.X ?? 0.0;
        // With no end planes the beam spans 0 to 10 ft.
        var x2 = planeR?.BubbleEnd.X ?? 10.0;
        if (x2 - x1 < 0.5) x2 = x1 + 10.0;

        var pts = new[]
        {
            new XYZ(x1, -wFt / 2, -hFt), new XYZ(x1, wFt / 2, -hFt),
            new XYZ(x1, wFt / 2, 0), new XYZ(x1, -wFt / 2, 0),
        };
        // The fixed section runs from z = -hFt to 0 and is built before the plane check, so a
        // fixed-length beam exists even when the locks below are skipped.
        var ext = Extrude(fam, Loop(pts), Plane.CreateByNormalAndOrigin(XYZ.BasisX, new XYZ(x1, 0, 0)), x2 - x1);
        fam.Regenerate();

        var planView = new FilteredElementCollector(fam).OfClass(typeof(ViewPlan)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);
        if (planeL == null || planeR == null || planView == null)
        {
            _log.Add("  dầm: template không có mặt phẳng đầu dầm, dầm dài cố định");
            return;
        }

        // End faces are found by outward normal along -X and +X; a missing face is simply not
        // locked.
        var startFace = Face(ext, -XYZ.BasisX);
        var endFace = Face(ext, XYZ.BasisX);
        if (startFace != null) fam.FamilyCreate.NewAlignment(planView, planeL.GetReference(), startFace.Reference);
        if (endFace != null) fam.FamilyCreate.NewAlignment(planView, planeR.GetReference(), endFace.Reference);
    }

    /// <summary>
    /// Name of the current ParametricSection step, read by RectBeam when logging an exception.
    /// </summary>
    private string _step = "";
    /// <summary>
    /// Template names already dumped by Describe during this factory's lifetime.
    /// </summary>
    private readonly HashSet<string> _described = new();

    /// <summary>Writable material parameter the beam family falls back to
    /// when Structural Material can't be bound.</summary>
    internal const string BeamMaterialParam = "Vật liệu dầm";

    /// <summary>
    /// Font spec "family|flag|...": an empty family means Arial, a flag of
    /// "b1", "b" or "bold" means bold.
    /// </summary>
    internal static (string family, bool bold) ParseFont(string? spec)
    {
        // Null becomes an empty spec, so Split always yields at least one part. For example, "
        // Times |bold" gives ("Times", true) and null gives ("Arial", false).
        var parts = (spec ?? "").Split('|');
        var family = string.IsNullOrWhiteSpace(parts[0]) ? "Arial" : parts[0].Trim();
        var bold = parts.Skip(1).Any(p => { var q = p.Trim(); return q == "b1" || q == "b" || q == "bold"; });
        return (family, bold);
    }

    private void Describe(string rft, Document fam)
    {
        // HashSet.Add returns false for a name already seen, so each template is described once
        // per factory.
        if (!_described.Add(rft)) return;
        var lv = new FilteredElementCollector(fam).OfClass(typeof(Level)).Cast<Level>()
            .Select(l => $"{l.Name}@{l.Elevation:0.##}");
        var rp = new FilteredElementCollector(fam).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>()
            .Select(p => p.Name);
        var forms = new FilteredElementCollector(fam).OfClass(typeof(GenericForm)).GetElementCount();
        var pm = fam.FamilyManager.Parameters.Cast<FamilyParameter>().Select(p => p.Definition.Name);
        _log.Add($"  [{rft}] cao độ: {string.Join(", ", lv)} | mặt phẳng: {string.Join(", ", rp)} | khối có sẵn: {forms} | tham số: {string.Join(", ", pm)}");
    }

    private static PlanarFace? Face(Extrusion ext, XYZ normal)
    {
        // Computed references are needed so the returned face's Reference can be used in
        // NewAlignment.
        var opts = new Options { ComputeReferences = true };
        foreach (GeometryObject go in ext.get_Geometry(opts))
        {
            if (go is not Solid s) continue;
            foreach (object f in s.Faces)
                if (f is PlanarFace pf && pf.FaceNormal.IsAlmostEqualTo(normal)) return pf;
        }
        return null;
    }
}
