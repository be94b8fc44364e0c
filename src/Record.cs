/*
 * Record holds one reversible edit of the pyramid's segmentation. For types 0, 1 and 3 it swaps a
 * list of old groups for a list of new groups. For type 4 it recolours one group. Do writes the
 * ids of the new groups into pyr.pyramidGroup and marks those groups current, and Undo restores
 * the old groups the same way. Pyramid keeps these records in a list with an index: it calls
 * Do(false) for a fresh edit, Undo to step back and Do(true) to step forward. Redo and undo also
 * refresh the pixel-level groups through UpdateBaseGroup.
 */
using System;
using System.Collections;

using System.Drawing;

namespace Segmentation
{  
    public partial class Record
    {
        /// <summary>
        /// Selects the branch in Do and Undo. Types 0 and 1 are handled identically as a group
        /// swap. Type 3 first clears the whole pyramidGroup array. Type 4 recolours one group. Any
        /// other value changes nothing except done. In Pyramid, Merge uses 0, Split uses 1 and
        /// SetLevel uses 3.
        /// </summary>
        public int type;
        /**
        type 0 - union of two groups
        type 1 - change level
        type 2 - ?
        type 3 - whole level groups
        type 4 - recolor
        **/
        public bool done;
        /// <summary>
        /// These are indices into pyr.groups. They are used only by types 0, 1 and 3, and stay null
        /// in a recolour record.
        /// </summary>
        public ArrayList oldGroups;
        public ArrayList newGroups;

        /// <summary>
        /// Used only by type 4. oldColor is filled in by Do, so Undo on a type-4 record restores a
        /// meaningful colour only after Do has run.
        /// </summary>
        public int groupId;
        public Color oldColor;
        public Color newColor;

        Pyramid pyr;

        public Record(Pyramid pyr, int type, ArrayList oldGroups, ArrayList newGroups)
        {
            this.pyr = pyr;
            this.oldGroups = oldGroups;
            this.newGroups = newGroups;
            this.type = type;
        }

        /// <summary>
        /// groupId is an index into pyr.groups; SetColor passes the baseGroup entry of the clicked
        /// pixel.
        /// </summary>
        public Record(Pyramid pyr, int groupId, Color newColor)
        {
            this.pyr = pyr;
            this.groupId = groupId;
            this.newColor = newColor;
            type = 4;
        }

        /// <summary>
        /// Wykonaj modyfikacje
        /// </summary>
        /// <param name="redo">Ustaw false, jesli modyfikacje sa wykonywane, true, jesli wykonywany jest redo</param>
        public unsafe void Do(bool redo)
        {
            // Pins pyramidGroup so raw pointer writes are allowed. Node indices come from the
            // groups' node lists and are not range-checked here.
            fixed (int* pyramidGroupPointer = pyr.pyramidGroup)
            {
                if ((type == 0) || (type == 1))
                //scalenie lub podzial
                {
                    // Old groups are cleared before new ones are written. A node that belongs to
                    // both an old and a new group, as in a merge, therefore ends up with the new
                    // id. In the reverse order it would be left at -1.
                    for (int i = 0; i < oldGroups.Count; i++)
                    {
                        int index = (int)oldGroups[i];
                        Group g = (Group)pyr.groups[index];
                        for (int j = 0; j < g.nodes.Count; j++)
                        {
                            int node = (int)(g.nodes[j]);
                            pyramidGroupPointer[node] = -1;
                        }
                        g.current = false;
                    }
                    for (int i = 0; i < newGroups.Count; i++)
                    {
                        int index = (int)newGroups[i];
                        Group g = (Group)pyr.groups[index];
                        for (int j = 0; j < g.nodes.Count; j++)
                        {
                            int node = (int)(g.nodes[j]);
                            pyramidGroupPointer[node] = g.id;
                        }
                        g.current = true;
                    }

                    // The base pixel groups are rewritten only when redo is true.
                    if (redo) 
                    {
                        UpdateBaseGroup(newGroups);
                    }
                } 
                else if (type == 3)
                {
                    // zmiana poziomu
                    int* it = pyramidGroupPointer;
                    // The nested loops step through levelCount levels of width times height cells.
                    // That totals length cells, as sized in the Pyramid constructor, so every node
                    // is reset to -1, not only the nodes of the old groups.
                    for (int l = 0; l < pyr.levelCount; l++)
                    {
                        int width = pyr.levelSize[l].Width;
                        int height = pyr.levelSize[l].Height;
                        for (int y = 0; y < height; y++)
                        {
                            for (int x = 0; x < width; x++)
                            {
                                *it = -1;
                                it++;
                            }
                        }
                    }
                    // Old groups only lose their current flag, because all their node entries were
                    // already cleared above.
                    for (int i = 0; i < oldGroups.Count; i++)
                    {
                        int index = (int)oldGroups[i];
                        Group g = (Group)pyr.groups[index];
                        g.current = false;
                    }
                    for (int i = 0; i < newGroups.Count; i++)
                    {
                        int index = (int)newGroups[i];
                        Group g = (Group)pyr.groups[index];
                        for (int j = 0; j < g.nodes.Count; j++)
                        {
                            int node = (int)(g.nodes[j]);
                            pyramidGroupPointer[node] = g.id;
                        }
                        g.current = true;
                    }

                    if (redo) 
                    {
                        UpdateBaseGroup(newGroups);
                    }
                }
                else if (type == 4)
                {
                    // przemalowanie
                    Group g = (Group)pyr.groups[groupId];
                    // The colour is stored with each channel rounded to an int. Undo therefore
                    // brings back rounded values: a channel of 12.6 returns as 13.
                    oldColor = Color.FromArgb((int)Math.Round(g.groupValue0), (int)Math.Round(g.groupValue1),
                        (int)Math.Round(g.groupValue2));
                    g.groupValue0 = newColor.R;
                    g.groupValue1 = newColor.G;
                    g.groupValue2 = newColor.B;
                }
                // done tells whether the edit is currently applied; Undo sets it back to false.
                this.done = true;
            }
        }

        /// <summary>
        /// Cofnij modyfikacje
        /// </summary>
        public unsafe void Undo()
        {
            fixed (int* pyramidGroupPointer = pyr.pyramidGroup)
            {
                if ((type == 0) || (type == 1))
                //scalenie lub podzial
                {
                    // Mirrors Do with the roles swapped: the new groups are cleared first, then
                    // the old groups' ids are written back, so shared nodes end up with the old
                    // id.
                    for (int i = 0; i < newGroups.Count; i++)
                    {
                        int index = (int)newGroups[i];
                        Group g = (Group)pyr.groups[index];
                        for (int j = 0; j < g.nodes.Count; j++)
                        {
                            int node = (int)(g.nodes[j]);
                            pyramidGroupPointer[node] = -1;
                        }
                        g.current = false;
                    }
                    for (int i = 0; i < oldGroups.Count; i++)
                    {
                        int index = (int)oldGroups[i];
                        Group g = (Group)pyr.groups[index];
                        for (int j = 0; j < g.nodes.Count; j++)
                        {
                            int node = (int)(g.nodes[j]);
                            pyramidGroupPointer[node] = g.id;
                        }
                        g.current = true;
                    }
                    // Unlike Do, Undo always refreshes the base pixel groups, with no flag to
                    // check.
                    UpdateBaseGroup(oldGroups);
                } 
                else if (type == 3)
                { // zmiana poziomu
                    
                    // The same full reset as in Do. Groups from the level shown before a SetLevel
                    // call are then written back over the cleared array.
                    int* it = pyramidGroupPointer;
                    for (int l = 0; l < pyr.levelCount; l++)
                    {
                        int width = pyr.levelSize[l].Width;
                        int height = pyr.levelSize[l].Height;
                        for (int y = 0; y < height; y++)
                        {
                            for (int x = 0; x < width; x++)
                            {
                                *it = -1;
                                it++;
                            }
                        }
                    }
                    for (int i = 0; i < newGroups.Count; i++)
                    {
                        int index = (int)newGroups[i];
                        Group g = (Group)pyr.groups[index];
                        g.current = false;
                    }
                    for (int i = 0; i < oldGroups.Count; i++)
                    {
                        int index = (int)oldGroups[i];
                        Group g = (Group)pyr.groups[index];
                        for (int j = 0; j < g.nodes.Count; j++)
                        {
                            int node = (int)(g.nodes[j]);
                            pyramidGroupPointer[node] = g.id;
                        }
                        g.current = true;
                    }
                    UpdateBaseGroup(oldGroups);
                }
                else if (type == 4)
                { // przemalowanie
                    Group g = (Group)pyr.groups[groupId];
                    g.groupValue0 = oldColor.R;
                    g.groupValue1 = oldColor.G;
                    g.groupValue2 = oldColor.B;
                }
                this.done = false;
            }
        }

        /// <summary>
        /// Wpisz id grup do baseGroup ich pikseli
        /// </summary>
        private void UpdateBaseGroup(ArrayList groups)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                Group g = (Group)pyr.groups[(int)groups[i]];
                // Each group is given a fresh three-element float array, so no values carry over
                // from one group's call to the next.
                g.SetBaseGroup(new float[3]);
            }
        }
    }
}
