using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;

namespace Segmentation
{
    /// <summary>
    /// Klasa reprezentuje hierarchie.
    /// </summary>
    public partial class Pyramid
    {
        // rozmiary ostatniego poziomu - wg specyfikacji 200
        public int maxLevel0Size;

        // rozmiary oryginalnego obrazka
        public int width;
        public int height;

        // rozmiary obrazka po zmniejszeniu do ostatniego poziomu
        public int width0;
        public int height0;

        // mnożnik skalowania na ostatnim poziomie
        public float level0Scale;

        // tablice indeksowane < nodeId > pyramidNode
        // jako że tablice NIE są ustawione w kolejności tabel indeksowanych
        // należy zwracać uwagę na to dlaczego [3*nodeId] dlaczego [9*...]
        public int[] pyramidArea;
        public float[] pyramidValue;
        public int[] pyramidGroup;
        public int[] pyramidParent;
        public int[] pyramidSib;
        public int[] pyramidChild;

        // uzywana tylko i wylacznie do liczenia punktow artykulacji
        public int[] pyramidArticulation;

        // kazdy wezel ma 8 krawedzi do sasiadow (tablica mainEdges, 9 komorek na wezel)

        // kazdy wezel moze miec dowolna ilosc polaczen nie-sasiedzkich
        // tj nie do parenta czy siblinga, ale do cousina
        // stosujemy asocjacyjna tablice, w ktorej nodeId: c1, c2, c3, ..., cn
        public int[] mainEdges;
        public Hashtable additionalEdges;

        // zmienna ktora mowi czy dany obszar jest pusty (NIE MA KOLORU, NIE ISTNIEJE PO PROSTU!)
        public bool[] pyramidEmpty;

        // tablice opisujace poziomy
        public int[] levelOffset;
        public Size[] levelSize;
        public int levelCount;

        // laczna liczba komorek wszystkich poziomow
        public int length;

        // tablice poziomu 0 indeksowane < x, y >
        public int[] baseParent;
        public int[] baseSib;
        public float[] baseValue;
        public int[] baseGroup;

        // zmienne zwiazane z UNDO i REDO
        public ArrayList groups;
        public ArrayList records;
        public int currentRecord = -1;

        public Borders borders;
        public float scale;

        public PyramidBuilder builder;
        public BaseBuilder baseBuilder;

        /// <summary>
        /// Pyramid constructor.
        /// </summary>
        /// <param name="photo">Obraz na podstawie którego ma zostać zbudowana
        /// hierarchia.</param>
        /// <param name="maxLevel0Size">Maksymalny rozmiar ostatniego poziomu.
        /// Wg specyfikacji 200.</param>
        public Pyramid(Bitmap photo, int maxLevel0Size, float scale)
        {
            // Only the original size is read here. The level-0 size is derived below, so that the
            // longer side never exceeds maxLevel0Size.
            this.maxLevel0Size = maxLevel0Size;
            width = photo.Width;
            height = photo.Height;
            this.scale = scale;

            // jeżeli obraz jest za duży musimy go zmniejszyć
            if ((width > maxLevel0Size) || (height > maxLevel0Size))
            {
                // The longer side is clamped to maxLevel0Size and the other keeps the aspect
                // ratio. For example, 800x600 with a limit of 200 gives 200x150.
                if (width > height)
                {
                    width0 = maxLevel0Size;
                    height0 = (int)Math.Round((float)height * (float)maxLevel0Size / 
                        (float)width);

                }
                else
                {
                    height0 = maxLevel0Size;
                    width0 = (int)Math.Round((float)width * (float)maxLevel0Size / 
                        (float)height);
                }

                // The scale is always taken from the heights, even when the width was clamped. In
                // the 800x600 example it is 150 / 600 = 0.25. Rounding height0 can make it differ
                // slightly from width0 / width.
                level0Scale = (float)height0 / (float)height;
            }
            else
            {
                level0Scale = 1.0f;
                width0 = width;
                height0 = height;
            }

            double w = width0;
            double h = height0;

            // prosty wzór liczący liczbę poziomów w hierarchii
            // poziomy zmniejszamy dopoki oba boki sa wieksze od 1,
            // stąd poniżej + 1 na poziom koncowy
            levelCount = 0;
            // Halving stops as soon as either side reaches 1, so the top level is not always 1x1.
            // For example, 8x2 gives 8x2 and then 4x1, so the count is 2. A 1xN image never enters
            // the loop and gets a single level.
            while ((w > 1) && (h > 1))
            {
                w = Math.Ceiling(w / 2);
                h = Math.Ceiling(h / 2);
                levelCount++;
            }
            // This adds the final level. For 200x150 the loop runs 8 times (100x75, 50x38, ...,
            // 2x2, 1x1), so levelCount is 9.
            levelCount += 1;
            
            // inicjalizacja tablic określających wielkości poszczególnych poziomów
            levelOffset = new int[levelCount];
            levelSize = new Size[levelCount];

            w = width0;
            h = height0;
            int z = 0;

            length = 0;

            for (int i = 0; i < levelCount; i++)
            {
                // Levels are stored one after another in every pyramid array. For 200x150, level 0
                // spans 0..29999 and level 1 (100x75) starts at offset 30000. Sizes use the same
                // Ceiling halving as the counting loop, so both loops give the same number of
                // levels.
                levelSize[i] = new Size((int)w, (int)h);
                length += (int)(w * h);
                levelOffset[i] = z;
                z += (int)(w * h);
                w = Math.Ceiling(w / 2);
                h = Math.Ceiling(h / 2);
            }

            // inicjalizacja tablic dla parenta i sibli stanowiących hierarchię
            pyramidValue = new float[3 * length];
            // pyramidValue, allocated just above, holds R, G and B for each node at 3*node,
            // 3*node+1 and 3*node+2. Every other per-node array has one cell per node.
            pyramidArea = new int[length];
            pyramidParent = new int[length];
            pyramidChild = new int[length];
            pyramidSib = new int[length];
            pyramidGroup = new int[length];

            // inicjalizacja tablic na informacje o sasiedzach
            mainEdges = new int[9 * length];
            // Cells 9*node .. 9*node+7 of mainEdges hold the eight neighbour edges. The ninth
            // cell, when positive, means extra edges for the node are stored here under its id as
            // a list of Points (X = far node, Y = edge value).
            additionalEdges = new Hashtable();

            pyramidEmpty = new bool[length];

            pyramidArticulation = new int[length];

            // inicjalizacja poziomu zero
            baseParent = new int[width * height];
            // The base arrays cover the original image size, not the reduced level 0. They are
            // indexed x + y * width, with width being the original width.
            baseSib = new int[width * height];
            baseGroup = new int[width * height];
            baseValue = new float[3 * width * height];

            try
            {
                // Colours must be in place before the builders run. Any exception from reading is
                // swallowed and the build still goes on.
                ReadBitmap(photo);
            } 
            catch (Exception) {}

            builder = new PyramidBuilder(this);
            builder.Build();

            // This runs only after the whole pyramid has been built.
            baseBuilder = new BaseBuilder(this);
            baseBuilder.Build();

            // inicjalizacja zmiennych związanych z funkcjami UNDO i REDO
            groups = new ArrayList();
            // The undo history starts empty with currentRecord at -1. Groups are only created by
            // later calls such as SetLevel.
            records = new ArrayList();

            borders = new Borders(this);
        }

        /// <summary>
        /// Wczytuje kolory obrazka do baseValue, a kolory wezlow poziomu 0 do pyramidValue
        /// </summary>
        private void ReadBitmap(Bitmap photo)
        {
            // baseValue is filled from the full-size photo. pyramidValue only receives level 0 (3
            // * width0 * height0 values). Higher levels are left for the builder.
            ReadValues(photo, baseValue);
            if (level0Scale == 1.0f)
            {
                // With no reduction, level 0 has the same size as the photo, so the pixel values
                // can be copied instead of read a second time.
                Array.Copy(baseValue, pyramidValue, baseValue.Length);
            }
            else
            {
                // GDI+ resamples the photo to the level-0 size, and the temporary bitmap is
                // disposed straight after reading.
                using (Bitmap small = new Bitmap(photo, width0, height0))
                {
                    ReadValues(small, pyramidValue);
                }
            }
            // Every level-0 node covers exactly one cell. Higher levels get their areas elsewhere.
            for (int i = 0; i < width0 * height0; i++)
            {
                pyramidArea[i] = 1;
            }
        }

        /// <summary>
        /// Wpisuje kolejno R, G, B kazdego piksela
        /// </summary>
        private static unsafe void ReadValues(Bitmap bitmap, float[] values)
        {
            // Locking as 24bpp makes the layout three bytes per pixel regardless of the source
            // format. The caller must supply at least 3 * Width * Height floats.
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            int i = 0;
            for (int y = 0; y < bitmap.Height; y++)
            {
                // Rows start at Stride steps, because each row can be padded beyond 3 * Width
                // bytes.
                byte* pixel = (byte*)data.Scan0 + y * data.Stride;
                for (int x = 0; x < bitmap.Width; x++, pixel += 3)
                {
                    // In memory a 24bpp pixel is stored as B, G, R, so the bytes are written in
                    // reverse to get R, G, B order.
                    values[i++] = pixel[2];
                    values[i++] = pixel[1];
                    values[i++] = pixel[0];
                }
            }
            bitmap.UnlockBits(data);
        }

        /// <summary>
        /// Returns color of pixel on given coordinates;
        /// </summary>
        public unsafe Color GetColor(int x, int y)
        {
            fixed (int* baseGroupPointer = baseGroup)
            {
                // baseGroup maps an original-size pixel straight to a group id. That id is then
                // used as an index into groups.
                int i = *(baseGroupPointer+x + y * width);
                Group gr = (Group)groups[i];
                Color c = Color.FromArgb((int)Math.Round(gr.groupValue0), (int)Math.Round(gr.groupValue1), (int)Math.Round(gr.groupValue2));
                return c;
            }
        }

        /// <summary>
        /// Sets color of pixel on given coordinates
        /// </summary>
        public unsafe void SetColor(Color color, int x, int y)
        {
            fixed (int* baseGroupPointer = baseGroup)
            {
                int i = *(baseGroupPointer + x + y * width);
                // This builds a type 4 (recolour) record for the pixel's group and applies it at
                // once.
                Record r = new Record(this, i, color);
                r.Do(false);
                records.Add(r);
                currentRecord++;
                if (records.Count - currentRecord > 0)
                {
                    records.RemoveRange(currentRecord, records.Count - currentRecord);
                }
                records.Add(r);
            }
        }

        /// <summary>
        /// Changes current level to the <code>levelIndex</code> level 
        /// </summary>
        /// <param name="level">New level for the pyramid</param>
        public void SetLevel(int level)
        {
            // Every currently active group is switched off. The ids are kept so the level change
            // can be undone.
            ArrayList oldGroupsIds = new ArrayList();
            for (int i = 0; i < groups.Count; i++)
            {
                Group g = (Group)groups[i];
                if (g.current)
                {
                    oldGroupsIds.Add(i);
                    g.current = false;
                }
            }
            
            ArrayList newGroupsIds = new ArrayList();
            // Here width shadows the field and means the row width of the chosen level, not of the
            // original image.
            int width = levelSize[level].Width;
            int height = levelSize[level].Height;
            int offset = levelOffset[level];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Each node of the level becomes its own one-node group. Its id is its
                    // position in groups, so ids only grow and old groups are never removed.
                    int node = x + y*width + offset;
                    ArrayList nodes = new ArrayList();
                    nodes.Add(node);
                    Group g = new Group(this, nodes);
                    newGroupsIds.Add(groups.Count);
                    groups.Add(g);
                }
            }

            // Type 3 marks a whole-level change. Undo and Redo re-smooth every border for it
            // instead of only the touched groups.
            Record r = new Record(this, 3, oldGroupsIds, newGroupsIds);
            r.Do(false);
            // A new action drops any undone records. For example, with 5 records and currentRecord
            // at 2, index 3 and 4 are removed and the new record lands at index 3.
            currentRecord++;
            if (records.Count - currentRecord > 0)
            {
                records.RemoveRange(currentRecord, records.Count - currentRecord);
            }
            records.Add(r);
            // A level change replaces every group, so all borders are recomputed before smoothing.
            borders.Compute();
            Smooth(borders.factor);
        }

        /// <summary>
        /// Scala grupy pod dwoma pikselami, jezeli sie stykaja
        /// </summary>
        public unsafe void Merge(int x1, int y1, int x2, int y2)
        {
            // Both pixels may lie in the same group. In that case only one old group is used and
            // the call just regroups its nodes into connected parts.
            int group1 = GetGroup(x1, y1);
            int group2 = GetGroup(x2, y2);
            ArrayList oldGroupsIds = new ArrayList();
            oldGroupsIds.Add(group1);
            if (group2 != group1)
            {
                oldGroupsIds.Add(group2);
            }

            ArrayList nodes = new ArrayList();
            for (int i = 0; i < oldGroupsIds.Count; i++)
            {
                nodes.AddRange(((Group)groups[(int)oldGroupsIds[i]]).nodes);
            }

            ArrayList newGroupsIds = new ArrayList();
            fixed (float* pyramidValuePointer = pyramidValue)
            fixed (int* pyramidAreaPointer = pyramidArea)
            fixed (int* pyramidParentPointer = pyramidParent)
            fixed (int* mainEdgesPointer = mainEdges)
            {
                // The union of the nodes is split into connected components. Two groups join only
                // if some of their nodes are linked by an edge.
                AssignToGroups(pyramidValuePointer, pyramidAreaPointer, pyramidParentPointer, mainEdgesPointer, nodes, newGroupsIds);
            }
            if (newGroupsIds.Count == oldGroupsIds.Count)
            {
                // nothing was joined: each new group keeps the colour of the group it stands for
                for (int i = 0; i < oldGroupsIds.Count; i++)
                {
                    Group oldGroup = (Group)groups[(int)oldGroupsIds[i]];
                    Group newGroup = (Group)groups[(int)newGroupsIds[i]];
                    newGroup.groupValue0 = oldGroup.groupValue0;
                    newGroup.groupValue1 = oldGroup.groupValue1;
                    newGroup.groupValue2 = oldGroup.groupValue2;
                }
            }
            // Type 0 is a merge. Apply stores it in the history and refreshes borders only around
            // the changed groups.
            Apply(new Record(this, 0, oldGroupsIds, newGroupsIds));
        }

        /// <summary>
        /// Wydziela z grupy pod pikselem czesc wezla, ktory ja trzyma, lezaca pod pikselem
        /// </summary>
        public unsafe void Split(int x, int y)
        {
            ArrayList oldGroupsIds = new ArrayList();
            ArrayList newGroupsIds = new ArrayList();
            fixed (float* pyramidValuePointer = pyramidValue)
            fixed (int* pyramidAreaPointer = pyramidArea)
            fixed (int* pyramidParentPointer = pyramidParent)
            fixed (int* mainEdgesPointer = mainEdges)
            fixed (int* pyramidGroupPointer = pyramidGroup)
            fixed (int* baseParentPointer = baseParent)
            {
                // This gives the node on the pixel's path that holds the group.
                int node = Ancestor(pyramidParentPointer, pyramidGroupPointer, baseParentPointer, x, y);
                // This gives the node one step below it on the same path, or -1 when the pixel's
                // base parent itself holds the group.
                int part = PreAncestor(pyramidParentPointer, pyramidGroupPointer, baseParentPointer, x, y);
                Group g = (Group)groups[pyramidGroup[node]];
                oldGroupsIds.Add(g.id);

                ArrayList rest = new ArrayList();
                for (int i = 0; i < g.nodes.Count; i++)
                {
                    if ((int)g.nodes[i] != node)
                    {
                        rest.Add(g.nodes[i]);
                    }
                }
                // When there is no lower node, the whole node is split off and the rest is just
                // the other nodes of the group.
                if (part == -1)
                {
                    part = node;
                }
                else
                {
                    // Otherwise the group's node is replaced by its children. The child list
                    // starts at pyramidChild and follows pyramidSib until -1. All children except
                    // part stay with the rest.
                    for (int child = pyramidChild[node]; child != -1; child = pyramidSib[child])
                    {
                        if (child != part)
                        {
                            rest.Add(child);
                        }
                    }
                }

                ArrayList partNodes = new ArrayList();
                partNodes.Add(part);
                // The split-off part is always the first new group. The remaining nodes follow as
                // one group per connected component.
                newGroupsIds.Add(groups.Count);
                groups.Add(new Group(this, partNodes));
                AssignToGroups(pyramidValuePointer, pyramidAreaPointer, pyramidParentPointer, mainEdgesPointer, rest, newGroupsIds);
            }
            Apply(new Record(this, 1, oldGroupsIds, newGroupsIds));
        }

        /// <summary>
        /// Wykonuje nowa modyfikacje scalenia lub podzialu i wylicza granice nowych grup
        /// </summary>
        private void Apply(Record r)
        {
            // Do(false) only rewrites pyramidGroup and the current flags. baseGroup is not updated
            // here.
            r.Do(false);
            currentRecord++;
            if (records.Count - currentRecord > 0)
            {
                records.RemoveRange(currentRecord, records.Count - currentRecord);
            }
            records.Add(r);

            // Only the borders of the replaced and new groups are recomputed. Smoothing then
            // covers the new groups and every group touching them, since shared borders change on
            // both sides.
            borders.Compute(r.oldGroups, r.newGroups);
            for (int i = 0; i < r.newGroups.Count; i++)
            {
                Smooth((int)r.newGroups[i], borders.factor);
            }
            ArrayList sasiedzi = borders.NeighbourGroups(r.newGroups);
            for (int i = 0; i < sasiedzi.Count; i++)
            {
                Smooth((int)sasiedzi[i], borders.factor);
            }
        }

        /// <summary>
        /// Cofnij ostatnia modyfikacje
        /// </summary>
        public void Undo()
        {
            if (currentRecord != 0)
            {
                // currentRecord points at the last applied record. It is undone first and only
                // then moved back.
                Record r = (Record)records[currentRecord];
                r.Undo();
                currentRecord--;

                // Merge and split records restore the old groups, so it is those groups and their
                // neighbours whose borders must be reset and smoothed. A recolour (type 4) changes
                // no border and needs no smoothing.
                if ((r.type == 0) || (r.type == 1))
                {
                    for (int i = 0; i < r.oldGroups.Count; i++)
                    {
                        int ind = (int)r.oldGroups[i];
                        Smooth(ind, borders.factor);
                    }
                    ArrayList sasiedzi = borders.NeighbourGroups(r.oldGroups);
                    borders.SetBorders(sasiedzi);

                    for (int i = 0; i < sasiedzi.Count; i++)
                    {
                        int ind = (int)sasiedzi[i];
                        Smooth(ind, borders.factor);
                    }
                }
                else if (r.type == 3)
                {
                    Smooth(borders.factor);
                }
            }
        }

        /// <summary>
        /// Przywroc ostatnia cofnieta modyfikacje
        /// </summary>
        public void Redo()
        {
            // Redo is only possible while undone records remain after currentRecord.
            if (currentRecord < records.Count - 1)
            {
                currentRecord++;
                Record r = (Record)records[currentRecord];
                // Do(true) also rewrites baseGroup for the new groups.
                r.Do(true);

                if ((r.type == 0) || (r.type == 1))
                {
                    for (int i = 0; i < r.newGroups.Count; i++)
                    {
                        int ind = (int)r.newGroups[i];
                        Smooth(ind, borders.factor);
                    }

                    ArrayList sasiedzi = borders.NeighbourGroups(r.newGroups);
                    borders.SetBorders(sasiedzi);
                    for (int i = 0; i < sasiedzi.Count; i++)
                    {
                        int ind = (int)sasiedzi[i];
                        Smooth(ind, borders.factor);
                    }
                }                
                else if (r.type == 3)
                {
                    Smooth(borders.factor);
                }
            }  
        }

        /// <summary>
        /// Zwraca id grupy w jakiej znajduje sie piksel o podanych wspolrzednych
        /// </summary>
        public unsafe int GetGroup(int x, int y)
        {
            fixed(int* pyramidGroupPointer = pyramidGroup)
            fixed(int* pyramidParentPointer = pyramidParent)
            fixed (int* baseParentPointer = baseParent)
            {
                // Without any group on the path the index reaches length or beyond, and
                // pyramidGroup would be read out of range.
                int i = Ancestor(pyramidParentPointer, pyramidGroupPointer, baseParentPointer, x, y);
                int ret = *(pyramidGroupPointer + i);
                return ret;
            }
        }

        /************************************************************************/
        /* NAJWAZNIEJSZE FUNKCJE                                                */
        /************************************************************************/

        private unsafe void AssignToGroups(
            float* pyramidValuePointer,
            int* pyramidAreaPointer,
            int* pyramidParentPointer,
            int* mainEdgesPointer,
            ArrayList nodes,
            ArrayList newGroups)
        {
            // The nodes are put into connected components, with Connection() as the adjacency
            // test. With no nodes, nothing is added to newGroups.
            Stack stos = new Stack();
            ArrayList[] tablica = new ArrayList[nodes.Count];
            bool[] wstawiony = new bool[nodes.Count];
            for (int i = 0; i < wstawiony.GetLength(0); i++)
            {
                wstawiony[i] = false;
            }
            // kontMiejsca is the number of components found so far. tablica[0..kontMiejsca-1]
            // holds their node lists.
            int kontMiejsca = 0;
            bool koniec = false;

            int k = 0;
            // The loop ends when every node is placed. Each pass places nodes[k] and picks the
            // next k, so it costs on the order of n^2 Connection calls.
            while (k < nodes.Count && !koniec)
            {
                for (int i = 0; i < kontMiejsca; i++)
                {
                    for (int j = 0; j < tablica[i].Count; j++)
                    {
                        int tmp = (int)tablica[i][j];
                        // nodes[k] joins the first component that contains a node linked to it.
                        // The break only leaves the inner loop, and the wstawiony check keeps it
                        // from joining any other component.
                        if (Connection(pyramidParentPointer, mainEdgesPointer, (int)nodes[k], tmp) > 0) // jest polaczony
                        {
                            if (!wstawiony[k])
                            {
                                tablica[i].Add((int)nodes[k]);

                                // tutaj wstawiamy na stos polaczonych sasiadow wezla
                                for (int l = 0; l < nodes.Count; l++)
                                {
                                    // Unplaced neighbours of the node just placed are pushed, so
                                    // the next pick follows the component (depth first).
                                    if (l != k && !wstawiony[l])
                                    {
                                        if (Connection(pyramidParentPointer, mainEdgesPointer, (int)nodes[k], (int)nodes[l]) > 0)
                                        {
                                            stos.Push(l);
                                        }
                                    }
                                }
                                wstawiony[k] = true;
                                break;
                            }
                        }
                    }
                }
                // If no existing component is linked to it, the node starts a new component.
                if (!wstawiony[k])
                {
                    tablica[kontMiejsca] = new ArrayList();
                    tablica[kontMiejsca].Add((int)nodes[k]);
                    kontMiejsca++;
                    for (int l = 0; l < nodes.Count; l++)
                    {
                        if (l != k && !wstawiony[l])
                        {
                            if (Connection(pyramidParentPointer, mainEdgesPointer, (int)nodes[k], (int)nodes[l]) > 0)
                            {
                                stos.Push(l);
                            }
                        }
                    }
                    wstawiony[k]=true;
                }
                // The stack may hold indices placed since they were pushed, so it is popped until
                // an unplaced one turns up.
                koniec = true;
                while (stos.Count > 0)
                {
                    int tmp=(int)stos.Pop();
                    if (!wstawiony[tmp])
                    {
                        k=tmp;
                        koniec=false;
                        break;
                    }
                }
                // When the stack is empty, the first unplaced node starts the next pass.
                if (koniec)
                {
                    for (int i = 0; i < wstawiony.GetLength(0); i++)
                    {
                        if (!wstawiony[i])
                        {
                            k = i; koniec = false;
                            break;
                        }
                    }
                }
            }
           
            // New group ids are appended to newGroups in component order, each equal to its index
            // in groups.
            for (int i = 0; i < kontMiejsca; i++)
            {
                Group newGroup1 = new Group(this, tablica[i]);

                newGroups.Add(groups.Count);
                groups.Add(newGroup1);
            }
        }

        /// <summary>
        /// Zwraca wartosc polaczenia (0 brak polaczenia, > 0 typ polaczenia)
        /// </summary>
        /// <param name="pyramidParentPointer">
        /// Wskaznik do parenta
        /// </param>
        /// <param name="mainEdgesPointer">
        /// Wskaznik do sasiedztwa
        /// </param>
        /// <param name="node1">
        /// Pierwszy z wezlow
        /// </param>
        /// <param name="node2">
        /// Drugi z wezlow
        /// </param>
        private unsafe int Connection(
            int* pyramidParentPointer,
            int* mainEdgesPointer,
            int node1, 
            int node2)
        {
            // Only edges of the node on the lower (finer) level are followed, lifted up to the
            // other node's level. The result is the stored edge value, or 0 if no link is found.
            int level1 = builder.Level(node1);
            int level2 = builder.Level(node2);

            // upewnij sie ze wezel1 jest na nizszym poziomie
            if (level1 > level2)
            {
                int tmp = node1;
                node1 = node2;
                node2 = tmp;
                tmp = level1;
                level1 = level2;
                level2 = tmp;
            }

            // This is the row width of node1's level, which the builder needs to locate the
            // neighbour for each of the eight directions.
            int width = levelSize[level1].Width;
            
            int *it1 = mainEdgesPointer + 9 * node1;
            
            for (int i = 0; i < 8; i++)
            {
                if (*it1 > 0)
                {
                    // wezel na drugim koncu krawedzi wezla1
                    int node1_child = builder.EdgeEnd(node1, i, width);

                    // przejdz do przodka na poziomie wezla2
                    if (level1 < level2)
                    {
                        // Each step moves one level up through pyramidParent. After level2 -
                        // level1 steps the far end sits on node2's level.
                        for (int j = level2 - level1; j > 0; j--)
                        {
                            node1_child = *(pyramidParentPointer + node1_child);
                        }
                    }

                    // jezeli jest rowny drugiemu - zakoncz dzialanie zwracajac wartosc krawedzi
                    if (node1_child == node2)
                    {
                        return *(it1);
                    }
                }
                // After the eighth edge, it1 points at the ninth cell, the flag for extra edges
                // stored in additionalEdges.
                it1++;
            }

            // teraz sprawdzamy inne krawedzie, zaczepione w wezle1 (te sa przechowywane asocjacyjnie)
            if (*(it1) > 0)
            {
                ArrayList list = (ArrayList)additionalEdges[node1];
                for (int j = 0; j < list.Count; j++)
                {
                    // The X field is the far node and the Y field is the edge value. Only positive
                    // values count as a link.
                    int node1_child = ((Point)list[j]).X;
                    int type = ((Point)list[j]).Y;
                    if (level1 < level2)
                    {
                        for (int k = level2 - level1; k > 0; k--)
                        {
                            node1_child = *(pyramidParentPointer + node1_child);
                        }
                    }
                    if (node1_child == node2)
                    {
                        if (type > 0)
                        {
                            return type;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Zwraca indeks najstarszego przodka, ktory nie ma ustawionej grupy
        /// </summary>
        /// <param name="pyramidParentPointer">
        /// Wskaznik do parenta piramidy
        /// </param>
        /// <param name="pyramidGroupPointer">
        /// Wskaznik do grupy w piramidzie
        /// </param>
        /// <param name="baseParentPointer">
        /// Wskaznik do parenta na poziomie 0
        /// </param>
        /// <param name="x">
        /// Wspolrzedna x piksela
        /// </param>
        /// <param name="y">
        /// Wspolrzedna y piksela
        /// </param>
        public unsafe int Ancestor(
            int* pyramidParentPointer, 
            int* pyramidGroupPointer,
            int* baseParentPointer,
            int x, 
            int y)
        {
            // The walk starts at the level-0 node of the pixel and stops at the first node whose
            // group is set. If no node on the path has a group, the result is length or more.
            int i = *(baseParentPointer + x + y * width);
            while ((i < length) &&
                ((*(pyramidGroupPointer + i) == -1)))
            {
                i = *(pyramidParentPointer + i);
            }
            return i;
        }

        /// <summary>
        /// Return index of the oldest parent of a node without group
        /// </summary>
        /// <param name="pyramidParentPointer">Pointer to the pyramid parent array</param>
        /// <param name="pyramidGroupPointer">Pointer to the pyramid group  array</param>
        /// <param name="node">Index of the node in a group array</param>
        public unsafe int Ancestor(
            int* pyramidParentPointer,
            int* pyramidGroupPointer,
            int node)
        {
            while ((node < length) &&
                ((*(pyramidGroupPointer + node) == -1)))
            {
                node = *(pyramidParentPointer + node);
            }
            return node;
        }

        /// <summary>
        /// Zwraca indeks najstarszego przodka, ktory nie ma ustawionej grupy, na poziom nizej od wczesniej zwracanego
        /// </summary>
        /// <param name="pyramidParentPointer">
        /// Wskaznik do parenta piramidy
        /// </param>
        /// <param name="pyramidGroupPointer">
        /// Wskaznik do grupy w piramidzie
        /// </param>
        /// <param name="baseParentPointer">
        /// Wskaznik do parenta na poziomie 0
        /// </param>
        /// <param name="x">
        /// Wspolrzedna x piksela
        /// </param>
        /// <param name="y">
        /// Wspolrzedna y piksela
        /// </param>
        public unsafe int PreAncestor(
            int* pyramidParentPointer, 
            int* pyramidGroupPointer,
            int* baseParentPointer,
            int x, 
            int y)
        {
            // pre1 stays -1 when the first node already has a group.
            int pre1 = -1;
            int i = *(baseParentPointer + x + y * width);
            while (i < length && *(pyramidGroupPointer + i) == -1)
            {
                pre1 = i;
                i = *(pyramidParentPointer + i);
            }
            return pre1;
        }

        /// <summary>
        /// Wygladza granice wszystkich aktywnych grup
        /// </summary>
        /// <param name="factor">
        /// Parametr odpowiedzialny za poziom wygladzania granic
        /// </param>
        public void Smooth(float factor)
        {
            borders.factor = factor;
            // allBorders is indexed by group id, in step with groups. Borders of inactive groups
            // are skipped.
            for (int gId = 0; gId < borders.allBorders.Count; gId++)
            {
                Group g = (Group)groups[gId];
                if (g.current)
                {
                    Border b = (Border)borders.allBorders[gId];
                    for (int i = 0; i < b.assemblies.Count; i++)
                    {
                        Assembly a = (Assembly)b.assemblies[i];
                        for (int j = 0; j < a.pieces.Count; j++)
                        {
                            BorderPiece p = (BorderPiece)borders.pieces[(int)a.pieces[j]];
                            p.Smooth(factor, scale);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This smooths the borders of a single group. The factor is not stored here, unlike in the
        /// overload for all groups.
        /// </summary>
        public void Smooth(int groupId, float factor)
        {
            Border b = (Border)borders.allBorders[groupId];
            for (int i = 0; i < b.assemblies.Count; i++)
            {
                Assembly a = (Assembly)b.assemblies[i];
                for (int j = 0; j < a.pieces.Count; j++)
                {
                    BorderPiece p = (BorderPiece)borders.pieces[(int)a.pieces[j]];
                    p.Smooth(factor, scale);
                }
            }
        }
    }
}
