using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace OutwardJournal
{
    // ── Page animée en 3D : la feuille qui se soulève et TOURNE autour du dos.

    internal class PageCurlState
    {
        /// <summary>
        /// Grid of 28x10 cells, i.e. 29x11 vertices per array; ModifyImage indexes its vertices
        /// with the same counts.
        /// </summary>
        public const int Cols = 28, Rows = 10;         // résolution de la grille
        public const float DepthK = 0.1f;
        public float W = 468f, H = 552f, Dir = 1f;     // dimensions de la feuille + sens (+1 / -1)
        public bool Active;                             // animation en cours
        /// <summary>
        /// Indexed [row, column]; column 0 sits on the spine, row 0 at the top of the sheet.
        /// </summary>
        public readonly float[,] X = new float[Rows + 1, Cols + 1], Z = new float[Rows + 1, Cols + 1], Phi = new float[Rows + 1, Cols + 1];
        // Tourne de « theta » à partir du DOS (colonne 0 → relèvement theta) jusqu'au bord.
        public void Compute(float theta)
        {
            // Cell width, e.g. 468 / 28 ≈ 16.7 units.
            float cw = W / Cols;
            float sinT = Mathf.Sin(theta);
            for (int r = 0; r <= Rows; r++)
            {
                float t  = r / (float)Rows;
                // Lower rows curl more, so the page corner lifts ahead of the top edge.
                float K  = 0.35f + 1.35f * t;                           // K(t) : première rangée .35, dernière 1.7 rad
                float xr = 0f, zr = 0f;
                for (int i = 0; i <= Cols; i++)
                {
                    float u   = i / (float)Cols;
                    // Extra bend grows with u^1.5 from the spine and scales with sin(theta), so it
                    // is zero when flat (theta 0) and when fully turned (theta π).
                    float phi = theta + K * sinT * Mathf.Pow(u, 1.5f);
                    // Clamped to [0, π] so no column bends past lying flat on the other side.
                    phi = Mathf.Clamp(phi, 0f, Mathf.PI);
                    if (i > 0)
                    {   // roulement SANS glissement : chaque rangée conserve sa longueur
                        // Midpoint angle of the segment; every step has length cw, so each row
                        // keeps length W whatever the curl.
                        float pm = 0.5f * (phi + Phi[r, i - 1]);
                        xr += Mathf.Cos(pm) * cw;
                        zr += Mathf.Sin(pm) * cw;
                    }
                    Phi[r, i] = phi; X[r, i] = xr; Z[r, i] = zr;
                }
            }
        }

        // Point (s le long de la page, v 0..1 depuis le haut) → (x, z) et l'inclinaison (phi) interpolées.
        public void Map(float s, float v, out float x, out float z, out float phi)
        {
            float cs = Mathf.Clamp(s / W * Cols, 0f, Cols), cv = Mathf.Clamp(v * Rows, 0f, Rows);
            // Cell index capped at Cols-1 / Rows-1 so s = W or v = 1 still finds cell j+1 / r+1
            // inside the arrays.
            int j = Mathf.Min((int)cs, Cols - 1), r = Mathf.Min((int)cv, Rows - 1);
            float tj = cs - j, ti = cv - r;
            x = Bil(X, r, j, ti, tj); z = Bil(Z, r, j, ti, tj); phi = Bil(Phi, r, j, ti, tj);
        }
        static float Bil(float[,] a, int i, int j, float ti, float tj)
        { float top = Mathf.Lerp(a[i, j], a[i, j + 1], tj), bot = Mathf.Lerp(a[i + 1, j], a[i + 1, j + 1], tj); return Mathf.Lerp(top, bot, ti); }

        // facteur d'ombre selon l'inclinaison
        public static float Shade(float phi) { return 1f - 0.42f * Mathf.Sin(phi); }
    }

    // Un composant UI qui déforme le maillage (Graphic.ModifyMesh) : la feuille est courbée/ombrée autour du dos.
    internal class PageCurlMesh : BaseMeshEffect
    {
        public PageCurlState State;                // l'état actif (posé à null = n'applique rien)
        public bool Front;                          // le recto (sinon le verso)
        public bool IsText;                         // texte (4 vertex par caractère)
        public RectTransform LeafRt;                // rect de la feuille

        public override void ModifyMesh(VertexHelper vh)
        {
            // With State null or inactive the mesh passes through unchanged.
            if (State == null || !State.Active || LeafRt == null || !IsActive()) return;
            if (IsText) ModifyText(vh); else ModifyImage(vh);
        }

        // IMAGE : la page est remplacée par une grille courbée ; seuls les quadrilatères du côté visible sont gardés.
        void ModifyImage(VertexHelper vh)
        {
            // Vertices 0 and 2 are read as opposite corners for the UV range, so at least a quad
            // is needed.
            if (vh.currentVertCount < 4) return;
            var vBase = default(UIVertex); vh.PopulateUIVertex(ref vBase, 0);
            var vFar = default(UIVertex); vh.PopulateUIVertex(ref vFar, 2);
            var rtR = LeafRt.rect;
            float xMin = rtR.xMin, xMax = rtR.xMax, yMin = rtR.yMin, yMax = rtR.yMax;
            Vector2 uBase = vBase.uv0, uFar = vFar.uv0;
            float uxMin = Mathf.Min(uBase.x, uFar.x), uxMax = Mathf.Max(uBase.x, uFar.x);
            float uyMin = Mathf.Min(uBase.y, uFar.y), uyMax = Mathf.Max(uBase.y, uFar.y);
            float cw2 = Mathf.Max(0.001f, xMax - xMin), ch2 = Mathf.Max(0.001f, yMax - yMin);
            // Pages centred left of the spine get negative x, so distance from the spine maps onto
            // the page's own x range.
            float dirX = ((xMin + xMax) * 0.5f) < 0f ? -1f : 1f;                  // sens de x selon le côté de la page
            // Old quad is dropped; vertex order below must match the r * (C + 1) + i indexing of
            // the triangles.
            vh.Clear();
            const int C = PageCurlState.Cols, Rw = PageCurlState.Rows;
            for (int r = 0; r <= Rw; r++)
            {
                float tv = r / (float)Rw, ysL = yMax - tv * ch2;                 // du haut de la page vers le bas
                for (int i = 0; i <= C; i++)
                {
                    float xid  = State.W * i / C;                                // distance depuis l'axe du DOS
                    float tS   = Mathf.Clamp01((dirX * xid - xMin) / cw2);       // fraction sur la page (bornée)
                    var v = vBase;
                    // Depth becomes a slight vertical scale: lifted points (larger Z) are drawn a
                    // little taller, faking perspective.
                    float s = 1f + PageCurlState.DepthK * (State.Z[r, i] / State.W);
                    v.position = new Vector3(State.Dir * State.X[r, i], ysL * s, 0f);
                    v.uv0      = new Vector4(Mathf.Lerp(uxMin, uxMax, tS), Mathf.Lerp(uyMax, uyMin, tv), 0f, 0f);   // plaqué uxMin→uxMax, v flippé
                    float shade = PageCurlState.Shade(State.Phi[r, i]);
                    var c = vBase.color;
                    c.r = (byte)(c.r * shade); c.g = (byte)(c.g * shade); c.b = (byte)(c.b * shade);   // ombre de la flexion sur la page
                    v.color = c;
                    vh.AddVert(v);
                }
            }
            const float halfπ = Mathf.PI * 0.5f;
            for (int r = 0; r < Rw; r++)
                for (int i = 0; i < C; i++)
                {
                    // Front keeps cells whose left edge is still under π/2, back keeps cells whose
                    // right edge has passed it; cells spanning π/2 can be drawn by both.
                    bool keep = Front
                        ? Mathf.Min(State.Phi[r, i], State.Phi[r + 1, i]) < halfπ          // recto : les quadrilatères du demi-arc AVANT (non encore retournés)
                        : Mathf.Max(State.Phi[r, i + 1], State.Phi[r + 1, i + 1]) > halfπ; // verso : les quadrilatères de l'arc ARRIÈRE
                    if (!keep) continue;
                    int basev = r * (C + 1) + i;                                     // CCW vue de +z
                    vh.AddTriangle(basev, basev + 1, basev + C + 1);
                    vh.AddTriangle(basev + 1, basev + C + 2, basev + C + 1);
                }
        }

        // TEXTE : chaque caractère (4 vertex) est rattaché à un côté selon son centre, puis chaque vertex suit la courbure.
        void ModifyText(VertexHelper vh)
        {
            int count = vh.currentVertCount;
            float halfπ = Mathf.PI * 0.5f;
            var rt = transform as RectTransform; if (rt == null) return;
            var vs = new UIVertex[4]; var L = new Vector3[4];
            // Assumes text comes as 4 vertices per character; leftover vertices at the end are
            // left untouched.
            for (int i = 0; i + 3 < count; i += 4)
            {
                float cx = 0f, cy = 0f;
                for (int j = 0; j < 4; j++)
                {
                    vs[j] = default; vh.PopulateUIVertex(ref vs[j], i + j);
                    L[j]  = LeafRt.InverseTransformPoint(rt.TransformPoint(vs[j].position));   // dans le repère de la feuille
                    cx += L[j].x * 0.25f; cy += L[j].y * 0.25f;
                }
                float phi; float xx, z;
                // The whole character picks one side from its centre so a glyph is never split
                // between recto and verso.
                State.Map(Mathf.Abs(cx), 0.5f - cy / State.H, out xx, out z, out phi);
                bool keep = Front ? phi < halfπ : phi > halfπ;
                for (int j = 0; j < 4; j++)
                {
                    var v = vs[j]; var c = v.color;
                    // Alpha 0 hides the glyph while keeping the vertex count that the text mesh
                    // relies on.
                    if (!keep) { c.a = 0; v.color = c; vh.SetUIVertex(v, i + j); continue; }   // caractère de l'autre côté : masqué
                    // Each corner is mapped on its own so glyphs bend with the sheet rather than
                    // moving as rigid blocks.
                    float px, pz, pphi; State.Map(Mathf.Abs(L[j].x), 0.5f - L[j].y / State.H, out px, out pz, out pphi);
                    float s = 1f + PageCurlState.DepthK * (pz / State.W);
                    var ls = new Vector3(State.Dir * px, L[j].y * s, 0f);
                    // Back from the sheet's frame into the text's own frame, where the mesh
                    // vertices live.
                    v.position = rt.InverseTransformPoint(LeafRt.TransformPoint(ls));
                    float shade = PageCurlState.Shade(pphi);
                    c.r = (byte)(c.r * shade); c.g = (byte)(c.g * shade); c.b = (byte)(c.b * shade);   // ombre de la flexion
                    v.color = c;
                    vh.SetUIVertex(v, i + j);
                }
            }
        }
    }
}
