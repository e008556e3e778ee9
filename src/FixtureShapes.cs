/*
 * Builds rough Revit solids for a basin, a toilet or a kitchen sink from sizes in millimetres, for
 * use when no family geometry is available. For converts the sizes to metres, rejects ones that
 * are too small, and picks a builder by the kind string. Each builder extrudes closed profiles
 * from RoundedRect, Ellipse and Egg and carves recesses by boolean difference. All sizes stay in
 * metres until P and Extrude convert them to feet. Any exception ends in a null result.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace Qualeza.RevitAddin
{
    /// <summary>
    /// Dựng phác khối cho vật tụ thiết bị (lavabo, bồn cầu, chậu bếp) khi không nạp được hình họ Revit.
    /// Các khối trụ đơn giản được dùng nhiều, nên chúng ta dựng từ biên dạng 2D đẩy lên (bồn cầu dùng hình
    /// trứng, lavabo/bếp dùng poly - tuyến bo), cộng đồng phẳng trang trí và tách các lỗ chứa nước.
    /// Không thể dựng -> trả null để người gọi giữ lại khối gốc trong gói xuất.
    /// </summary>
    internal static class FixtureShapes
    {
        /// <summary>
        /// Metres to feet, because Revit geometry takes internal lengths in feet; 1 m is about
        /// 3.2808 ft.
        /// </summary>
        private const double FtPerM = 1.0 / 0.3048;

        /// <summary>Khối hình của vật tụ, sắp theo loại:kích thước(mm). Để trống/lỗi trả null.</summary>
        public static List<Solid> For(string kind, double wMm, double dMm, double hMm)
        {
            // Millimetres to metres, so a 600 mm width becomes 0.6.
            double w = wMm / 1000.0, d = dMm / 1000.0, h = hMm / 1000.0;
            // A fixture narrower or shallower than 0.2 m, or lower than 0.1 m, gets no solids; a
            // 150 mm width becomes 0.15 and returns null here.
            if (w < 0.2 || d < 0.2 || h < 0.1) return null;
            // Geometry calls such as BooleanOperationsUtils can throw on awkward sizes; the catch
            // turns any exception into null, like an unknown kind.
            try
            {
                switch (kind)
                {
                    // A basin and a toilet also need a height of at least 0.4 m; a kitchen sink
                    // only needs to pass the 0.1 m check above.
                    case "Lavabo": return h >= 0.4 ? Lavabo(w, d, h) : null;
                    case "Toilet": return h >= 0.4 ? Toilet(w, d, h) : null;
                    case "KitchenSink": return KitchenSink(w, d, h);
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        /// lavabo: mặt bàn đục + hõm lõm nông và họng thoát ở giữa. Khai thác vòi nước ở mặt bàn.
        private static List<Solid> Lavabo(double w, double d, double h)
        {
            double topZ = h - Math.Clamp(h * 0.10, 0.05, 0.12);   // chiều cao mặt bàn ~ với thân tủ
            double basinH = Math.Clamp(h * 0.20, 0.12, 0.20);      // độ sâu hõm
            // The slab runs from y = 0 to d and is basinH thick, so its top face sits at topZ; the
            // front corners get the larger radius, 45% of the smaller of w/2 and d.
            var top = Extrude(RoundedRect(-w / 2, 0, w / 2, d, 0.02, Math.Min(w / 2, d) * 0.45, topZ - basinH), basinH);
            // Keeps at least 0.03 m of slab under the recess.
            double drainH = Math.Min(basinH - 0.03, 0.14);
            // The recess is centred at 56% of the depth and rises 0.01 m above topZ, so the
            // difference cuts through the top face instead of stopping flush with it.
            var drain = Extrude(Ellipse(0, d * 0.56, w * 0.36, d * 0.30, topZ - drainH), drainH + 0.01);
            top = BooleanOperationsUtils.ExecuteBooleanOperation(top, drain, BooleanOperationsType.Difference);
            // A solid elliptic column from the floor that reaches 5 mm into the slab's underside,
            // so the two pieces overlap.
            var pedestal = Extrude(Ellipse(0, d * 0.40, w * 0.13, d * 0.13, 0), topZ - basinH + 0.005);
            var list = new List<Solid> { top, pedestal };
            // The faucet stands at 12% of the depth, rises from the slab top to the full height h,
            // and reaches forward to 30% of the depth.
            list.AddRange(Faucet(d * 0.12, topZ, h, d * 0.30));
            return list;
        }

        /// bồn cầu: thân phía sau là hộp, mặt trên là bát trứng, phần trên lõm (khối trụ nổi trên nước).
        private static List<Solid> Toilet(double w, double d, double h)
        {
            double bowlD = Math.Clamp(d * 0.28, 0.14, 0.24);       // chiều sâu thân hộp phía sau
            double bowlH = Math.Clamp(h * 0.52, 0.36, 0.44);
            double rimH = bowlH * 0.6;
            // The rear box spans y from 0 to bowlD and starts at rimH, so its top is at the full
            // height h.
            var box = Extrude(RoundedRect(-w / 2, 0, w / 2, bowlD, 0.02, 0.03, rimH), h - rimH);
            double oblateY = bowlD * 0.6;
            double oblateA = w * 0.44;
            // The bowl's lower half-height is left empty and the bowl occupies bowlH/2 to bowlH,
            // from y = oblateY out to the front edge d.
            var bowl = Extrude(Egg(oblateA, oblateY, d, bowlH * 0.5), bowlH * 0.5);
            // A narrower egg from the floor up to 5 mm past the bowl's underside gives the
            // pedestal, overlapping the bowl.
            var pedestal = Extrude(Egg(oblateA * 0.62, oblateY, d - 0.08, 0), bowlH * 0.5 + 0.005);
            // lòng bát: khoét phần trên của bát bằng phép trừ một hình trứng nhỏ hơn, chừa lại thành dày rimW.
            double rimW = 0.035;
            double cutH = Math.Min(0.20, bowlH * 0.45);
            // With bowlH 0.40, cutH is min(0.20, 0.18) = 0.18, so the cut runs from 0.22 up to
            // 0.41, 0.01 above the rim, and stays rimW inside the bowl at the sides and front.
            var cut = Extrude(Egg(oblateA - rimW, bowlD + 0.03, d - rimW, bowlH - cutH), cutH + 0.01);
            bowl = BooleanOperationsUtils.ExecuteBooleanOperation(bowl, cut, BooleanOperationsType.Difference);
            return new List<Solid> { box, bowl, pedestal };
        }

        /// chậu bếp: hai hoặc một chậu kề thân tủ, nhô lên trên mặt bàn cao nhất.
        private static List<Solid> KitchenSink(double w, double d, double h0)
        {
            // Only the top band of at most 0.22 m is modelled; with h0 = 0.9 the slab spans 0.68
            // to 0.9, and with h0 = 0.15 it spans the whole height.
            double liftUp = Math.Min(h0, 0.22);
            double body = h0 - liftUp;
            var cabinet = Extrude(RoundedRect(-w / 2, 0, w / 2, d, 0.01, 0.01, body), liftUp);
            double wall = Math.Clamp(Math.Min(w, d) * 0.07, 0.025, 0.05);
            double margin = Math.Max(wall, 0.07);
            // Leaves at least 0.02 m of slab under each basin; with a 0.22 m band the basins are
            // 0.18 deep.
            double basinH = Math.Min(liftUp - 0.02, 0.18);
            // Widths over 0.75 m get two basins separated by one wall.
            int c = w > 0.75 ? 2 : 1;
            // With w = 0.8 and wall = 0.04, each of the two basins is (0.8 - 0.08 - 0.04) / 2 =
            // 0.34 wide.
            double cavityW = (w - 2 * wall - (c - 1) * wall) / c;
            for (int i = 0; i < c; i++)
            {
                // Continuing that example, basin 0 starts at -0.36 and basin 1 at 0.02, ending at
                // 0.36 and leaving a 0.04 wall at the right edge.
                double x0 = -w / 2 + wall + i * (cavityW + wall);
                // Each basin runs from the back margin to one wall short of the front edge and is
                // cut from 0.01 above the top face so the opening goes through.
                var cavity = Extrude(RoundedRect(x0, margin, x0 + cavityW, d - wall, 0.03, 0.03, h0 - basinH), basinH + 0.01);
                cabinet = BooleanOperationsUtils.ExecuteBooleanOperation(cabinet, cavity, BooleanOperationsType.Difference);
            }
            var list = new List<Solid> { cabinet };
            // The faucet sits halfway into the back margin, stands 0.25 m above the top and
            // reaches 0.15 m past the margin.
            list.AddRange(Faucet(margin * 0.5, h0, h0 + 0.25, margin + 0.15));
            return list;
        }

        /// vòi nước: buồng nước đứng + cần vươn nằm ngang, không vách xỉ - chỉ dùng khi phác khối.
        private static IEnumerable<Solid> Faucet(double y, double z0, double z1, double reach)
        {
            // The riser is a round column 18 mm in radius from z0 up to z1.
            yield return Extrude(Ellipse(0, y, 0.018, 0.018, z0), z1 - z0);
            // The spout is 24 mm wide and 25 mm thick, lying between 35 and 10 mm below the top of
            // the riser and running from the riser out to reach.
            yield return Extrude(RoundedRect(-0.012, y, 0.012, reach, 0.004, 0.010, z1 - 0.035), 0.025);
        }

        // ── toán & biên dạng ───────────────────────────────────────────────────────

        /// điểm theo mét, đổi sang feet.
        private static XYZ P(double x, double y, double z) => new XYZ(x * FtPerM, y * FtPerM, z * FtPerM);

        /// <summary>
        /// Extrudes straight up along +Z from the loop's plane, so the solid spans z to z +
        /// heightM.
        /// </summary>
        private static Solid Extrude(CurveLoop loop, double heightM)
            => GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, heightM * FtPerM);

        /// elip khép bằng hai cung nửa elip - loop hở Revit từ chối.
        private static CurveLoop Ellipse(double cx, double cy, double rx, double ry, double z)
        {
            // Both halves share the centre and the axes, so the first ends at (-rx, 0) where the
            // second starts and the second ends at (+rx, 0) where the first starts.
            var lp = new CurveLoop();
            var c = P(cx, cy, z);
            lp.Append(Autodesk.Revit.DB.Ellipse.CreateCurve(c, rx * FtPerM, ry * FtPerM, XYZ.BasisX, XYZ.BasisY, 0, Math.PI));
            lp.Append(Autodesk.Revit.DB.Ellipse.CreateCurve(c, rx * FtPerM, ry * FtPerM, XYZ.BasisX, XYZ.BasisY, Math.PI, Math.PI * 2));
            return lp;
        }

        /// hình chữ nhật tuyến bo 4 góc (rBack=mép sau tường, rFront=mép trước).
        private static CurveLoop RoundedRect(double x0, double y0, double x1, double y1, double rBack, double rFront, double z)
        {
            // Radii are capped at half the shorter side less 2 mm, so opposite corner arcs cannot
            // overlap; for the faucet spout's 0.024 width the cap is 0.010.
            double v = Math.Min(x1 - x0, y1 - y0) / 2 - 0.002;
            double rb = Math.Clamp(rBack, 0.002, v);
            double rf = Math.Clamp(rFront, 0.002, v);
            var loop = new CurveLoop();
            // Edges shorter than 0.0001 m, which appear when both radii reach the cap, are skipped
            // rather than passed to Line.CreateBound, which rejects lines that are too short.
            void Seg(double ax, double ay, double bx, double by)
            {
                if (Math.Abs(ax - bx) + Math.Abs(ay - by) > 0.0001)
                    loop.Append(Line.CreateBound(P(ax, ay, z), P(bx, by, z)));
            }
            // Each corner is a counterclockwise quarter arc starting at angle from, so it joins
            // the edge before it to the edge after it.
            void Corner(double cx, double cy, double r, double from)
                => loop.Append(Arc.Create(P(cx, cy, z), r * FtPerM, from, from + Math.PI / 2, XYZ.BasisX, XYZ.BasisY));
            // The loop runs counterclockwise: y0 edge, right edge, y1 edge, left edge. The rBack
            // corners sit on the y0 side and the rFront corners on the y1 side.
            Seg(x0 + rb, y0, x1 - rb, y0); Corner(x1 - rb, y0 + rb, rb, -Math.PI / 2);
            Seg(x1, y0 + rb, x1, y1 - rf); Corner(x1 - rf, y1 - rf, rf, 0);
            Seg(x1 - rf, y1, x0 + rf, y1); Corner(x0 + rf, y1 - rf, rf, Math.PI / 2);
            Seg(x0, y1 - rf, x0, y0 + rb); Corner(x0 + rb, y0 + rb, rb, Math.PI);
            return loop;
        }

        /// hình trứng mặt bằng của bát bồn cầu.
        private static CurveLoop Egg(double a, double y0, double y1, double z)
        {
            // The straight sides stop 35% of the way from y0 to y1; with y0 = 0.1 and y1 = 0.6
            // they end at 0.275, and the half ellipse has a semi-axis of 0.325 along y.
            double yc = y0 + (y1 - y0) * 0.35;
            var loop = new CurveLoop();
            loop.Append(Line.CreateBound(P(-a, y0, z), P(a, y0, z)));
            loop.Append(Line.CreateBound(P(a, y0, z), P(a, yc, z)));
            // Going from 0 to π, the half ellipse runs from (a, yc) through (0, y1) to (-a, yc),
            // which closes the loop with the two side lines.
            loop.Append(Autodesk.Revit.DB.Ellipse.CreateCurve(P(0, yc, z), a * FtPerM, (y1 - yc) * FtPerM, XYZ.BasisX, XYZ.BasisY, 0, Math.PI));
            loop.Append(Line.CreateBound(P(-a, yc, z), P(-a, y0, z)));
            return loop;
        }
    }
}
