/*
 * Reads a Newick gene tree whose leaf names have the form species_gene, plus a list of outgroup
 * species, and prunes it until no species has more than one gene left. The Newick text is first
 * turned into parallel lists of parent id, child name and branch length, with clades numbered by a
 * counter shared across recursion. GetOneToOne uses these lists in four steps: it builds
 * root-to-leaf paths, searches level by level for a node that splits outgroup from ingroup
 * species, reroots above that node, and then removes extra genes species by species. After each
 * change it collapses nodes that have a single child. Surviving leaf names are written one per
 * line, and a flag chooses between the normal, ".small" and ".para" output paths.
 */
using System.Collections.Generic;
using System;
using IO = System.IO;
using System.Text.RegularExpressions;
using System.Linq;

namespace report
{
    class Program
    {

        /// <summary>
        /// The arguments are the tree file, the output path, then one or more outgroup species
        /// names. The process flag skips all remaining work when arguments are short or the input
        /// file is missing, so the method simply returns. Environment.Exit(1) ends the program when
        /// an outgroup species is absent from the tree.
        /// </summary>
        static void Main(string[] args)
        {
            bool process = true;

            // Fewer than three arguments means no outgroup species was given.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("represent <newick tree file path> <output file path> <outgoup species list separated with a blank>");
                process = false;
            }
            if (process)
            {
                string input = args[0].Trim();
                string output = args[1].Trim();
                // Derived paths: for output "res.txt", "res.txt.small" receives results that lack
                // some species, and "res.txt.para" marks a tree in which paralogs were found.
                string small = output + ".small";
                string paralog = output + ".para";
                string newickTree = null;
                if (!IO.File.Exists(input))
                {
                    Console.WriteLine("No input file exists.");
                    process = false;
                }
                else
                {
                    // Trim removes surrounding whitespace and line breaks, so the ';' and
                    // outer-bracket checks in Newick2Pairwise see the real ends of the tree.
                    newickTree = IO.File.ReadAllText(input).Trim();
                }

                if (process)
                {
                    HashSet<string> leftName = new HashSet<string>();
                    // Outgroup names start at the third argument. The HashSet drops duplicates, so
                    // "Fish Fish" counts as one outgroup species.
                    for (int i = 2; i < args.Length; i++)
                    {
                        leftName.Add(args[i].Trim());
                    }
                    List<string> upper, bottom;
                    List<double> length;

                    // Each index i describes one edge: upper[i] is the numeric parent id,
                    // bottom[i] the child (a leaf name or numeric id) and length[i] its branch
                    // length. The root never appears as a child.
                    OneToOneFromTree.Newick2Pairwise(newickTree, out upper, out bottom, out length);

                    Dictionary<string, ushort> outgroupCounts = new Dictionary<string, ushort>();
                    // Every outgroup starts at zero so that an outgroup with no leaves is still
                    // visited by the check below.
                    foreach (string key in leftName) { outgroupCounts.Add(key, 0); }
                    foreach (string b in bottom)
                    {
                        // The species is the text before the last underscore, so "H.sapiens_1"
                        // counts for "H.sapiens". Numeric internal ids have no underscore and are
                        // skipped, as are names whose only underscore is the first character.
                        int indexS = b.LastIndexOf('_');
                        if (indexS > 0)
                        {
                            string spShort = b.Substring(0, indexS);
                            if (outgroupCounts.ContainsKey(spShort)) outgroupCounts[spShort]++;
                        }
                    }
                    // Every outgroup species must own at least one leaf; one missing species stops
                    // the program with exit code 1 before any analysis.
                    foreach (KeyValuePair<string, ushort> st in outgroupCounts)
                    {
                        if (st.Value == 0)
                        {
                            Console.WriteLine("Some outgroups are not exist in the newick tree.");
                            Environment.Exit(1);
                        }
                    }

                    string[] orthologs;
                    bool paralogsDetected, lackofTaxon;
                    // orthologs is null whenever paralogsDetected is true, so only the else branch
                    // below may enumerate it.
                    OneToOneFromTree.GetOneToOne(upper, bottom, length, leftName, out orthologs, out paralogsDetected, out lackofTaxon);

                    if (paralogsDetected)
                    {
                        if (IO.File.Exists(paralog))
                        {
                            // StreamWriter overwrites an existing file; this line only announces
                            // it.
                            Console.WriteLine("The output file exists and it will be deleted.");
                        }
                        try
                        {
                            // The .para file receives a single empty line; its existence is the
                            // result.
                            using (IO.StreamWriter sr = new IO.StreamWriter(paralog))
                            {
                                sr.WriteLine();
                                sr.Close();
                            }
                        }
                        catch
                        {
                            // Any exception while opening or writing the file ends up here, and
                            // the program still finishes normally.
                            Console.WriteLine("The output file is occufied.");
                        }
                    }
                    else
                    {
                        if (lackofTaxon)
                        {
                            // lackofTaxon means fewer leaves survived than there are outgroup plus
                            // ingroup species, so the list goes to the ".small" path instead.
                            output = small;
                        }
                        if (IO.File.Exists(output))
                        {
                            Console.WriteLine("The output file exists and it will be deleted.");
                        }
                        try
                        {
                            using (IO.StreamWriter sr = new IO.StreamWriter(output))
                            {
                                foreach (string s in orthologs)
                                {
                                    sr.WriteLine(s);
                                }
                                sr.Close();
                            }
                        }
                        catch
                        {
                            Console.WriteLine("The output file is occufied.");
                        }
                    }
                }
            }
        }
        private static void Clustalo()
        {
        }

        private static void Prank()
        {
        }
        private static class OneToOneFromTree
        {
            /// <summary>
            /// Worked example: "((Human_1:1,Mouse_1:2):3,Fish_1:4);" loses its ';' and outer
            /// brackets. SimpleFormat then numbers the inner clade 1 and the root 2, giving the
            /// edges (1,Human_1,1), (1,Mouse_1,2), (2,1,3) and (2,Fish_1,4). The root has no edge
            /// of its own.
            /// </summary>
            public static void Newick2Pairwise(string newick, out List<string> upper, out List<string> bottom, out List<double> length)
            {
                upper = new List<string>();
                bottom = new List<string>();
                length = new List<double>();

                int top = 0;
                List<int> up = new List<int>();
                List<string> down = new List<string>();

                // Only spaces and semicolons at the two ends are removed; text inside is
                // untouched.
                newick = newick.Trim(new char[] { ' ', ';' });
                if (newick.Length >= 2)
                {
                    // The outermost pair is dropped only when the text both starts with '(' and
                    // ends with ')'. In that case the top-level members become children of the
                    // highest id SimpleFormat assigns.
                    if ((newick[0] == '(') && (newick[newick.Length - 1] == ')')) newick = newick.Substring(1, newick.Length - 2);
                }
                SimpleFormat(top, newick, up, down);
                for (int i = 0; i < up.Count; i++)
                {
                    // The part before the first colon is the child name and the next part its
                    // length. An edge without a colon ends the program with exit code 1. The
                    // invariant culture makes "0.5" parse the same way under every locale.
                    string[] spl = down[i].Split(':');
                    if (spl.Length > 1)
                    {
                        upper.Add(up[i].ToString());
                        bottom.Add(spl[0].Trim());
                        length.Add(double.Parse(spl[1].Trim(), System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        Console.WriteLine("All edges of the input tree should have branch lengths.");
                        Environment.Exit(1);
                    }
                }
            }

            /// <summary>
            /// Handles one nesting level. Each top-level bracket pair is formatted recursively
            /// first and replaced in the text by the id that call returned. All remaining
            /// comma-separated items then become children of one new id. Because topValue is
            /// threaded through every call, ids are unique, start at 1, and each clade's id is
            /// larger than the ids of all clades nested in it. The return value is this level's id,
            /// or the unchanged counter if the level had no non-empty item.
            /// </summary>
            private static int SimpleFormat(int topValue, string input, List<int> up, List<string> down)
            {
                int bracketCount = 0;
                int firstBracketPos = 0;
                int lastBracketPos = 0;

                List<int> cladeNumbers = null;
                List<int> startInt = null;
                List<int> endInt = null;

                for (int i = 0; i < input.Length; i++)
                {
                    if (input[i] == '(')
                    {
                        // Only the position of the outermost '(' at this level is kept; nested
                        // brackets just move the depth counter.
                        if (bracketCount == 0) firstBracketPos = i;
                        bracketCount++;
                    }
                    else if (input[i] == ')')
                    {
                        bracketCount--;
                        if (bracketCount == 0)
                        {
                            lastBracketPos = i;

                            string sub = input.Substring(firstBracketPos + 1, i - firstBracketPos - 1);
                            // The recursion sees the text strictly between the brackets, so the
                            // inner clade's edges are added to up and down before this level's
                            // edges.
                            topValue = SimpleFormat(topValue, sub, up, down);//recursive call
                            if (cladeNumbers == null)
                            {
                                cladeNumbers = new List<int>();
                                startInt = new List<int>();
                                endInt = new List<int>();
                            }
                            cladeNumbers.Add(topValue);
                            startInt.Add(firstBracketPos);
                            endInt.Add(lastBracketPos);
                            // Resetting both positions to zero lets the check after the loop tell
                            // whether a group was opened and never closed.
                            firstBracketPos = 0;
                            lastBracketPos = 0;
                        }
                    }
                }
                if (cladeNumbers != null)
                {
                    // Groups are replaced from last to first so the stored positions of earlier
                    // groups stay valid as the string changes length. For example,
                    // "(A:1,B:2):3,C:4" becomes "1:3,C:4"; text after ')' such as ":3" stays
                    // attached to the number.
                    for (int i = cladeNumbers.Count - 1; 0 <= i; i--)
                    {
                        int st = startInt[i];
                        int ed = endInt[i];
                        input = input.Substring(0, st) + cladeNumbers[i].ToString() + input.Substring(ed + 1, input.Length - ed - 1);
                    }
                }
                // Throws when a group opened at a nonzero position is still open after the scan.
                if (firstBracketPos != 0 && lastBracketPos == 0) throw new Exception("Some brackets are not paired");

                // Empty items, such as those from ",," or a trailing comma, are skipped. The
                // counter rises once, on the first non-empty item, so every item of this level
                // shares one parent id.
                string[] split = input.Split(',');
                bool increased = false;
                for (int i = 0; i < split.Length; i++)
                {
                    if (split[i].Length > 0)
                    {
                        if (!increased)
                        {
                            topValue++;
                            increased = true;
                        }
                        up.Add(topValue);
                        down.Add(split[i]);
                    }
                }
                return topValue;
            }
            /// <summary>
            /// Skips every line until one matching r_start. After that header, each line matching
            /// r_node adds parent number, child name and length to the three lists. double.Parse
            /// here uses the current culture, unlike Newick2Pairwise. The StreamReader throws if
            /// the file cannot be opened.
            /// </summary>
            public static void ReadPhylipOutput(string outFile, out List<string> upper, out List<string> bottom, out List<double> length)
            {
                upper = new List<string>();
                bottom = new List<string>();
                length = new List<double>();
                using (IO.StreamReader sr = new IO.StreamReader(outFile))
                {
                    bool flag = false;
                    while (0 <= sr.Peek())
                    {
                        string line = sr.ReadLine();
                        if (!flag)
                        {
                            Match m = r_start.Match(line);
                            if (m.Success) flag = true;
                        }
                        else
                        {
                            //Main of the reading routine
                            Match m = r_node.Match(line);
                            if (m.Success)
                            {
                                upper.Add(m.Groups[1].Value);
                                bottom.Add(m.Groups[2].Value);
                                length.Add(double.Parse(m.Groups[3].Value));
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Leaves are edge children containing '_', and their prefix is the species; a species
            /// not in left goes to spNodes, the ingroup set. The result is an array of surviving
            /// leaf names, or null with paralogsDetection set to true. lackofTaxon is set when
            /// fewer leaves survive than left.Count plus spNodes.Count.
            /// </summary>
            public static void GetOneToOne(List<string> upper, List<string> bottom, List<double> length, HashSet<string> left, out string[] orthologsFinal, out bool paralogsDetection, out bool lackofTaxon)
            {
                paralogsDetection = false;
                lackofTaxon = false;

                HashSet<string> spNodes = new HashSet<string>();
                // spNodesF maps each species to its leaf list. The same list object is later used
                // as cluster, so changes through either name are shared.
                Dictionary<string, List<string>> spNodesF = new Dictionary<string, List<string>>();

                // paths maps each leaf to node names from the root down to itself. link maps child
                // to parent, and distance maps a child to its branch length up to that parent, so
                // the root has no entry in either. tags maps each leaf to its species.
                Dictionary<string, List<string>> paths = new Dictionary<string, List<string>>();
                Dictionary<string, string> link = new Dictionary<string, string>();
                Dictionary<string, double> distance = new Dictionary<string, double>();
                Dictionary<string, string> tags = new Dictionary<string, string>();

                for (int i = 0; i < bottom.Count; i++)
                {
                    string node1 = bottom[i], node2 = upper[i];
                    double bLen = length[i];
                    int lastIndex = node1.LastIndexOf('_');
                    // An underscore at index 0 gives an empty species name. A child without an
                    // underscore must parse as an integer (an internal id); otherwise the program
                    // exits with code 1.
                    if (0 <= lastIndex)
                    {
                        string sp = node1.Substring(0, lastIndex);
                        if (!left.Contains(sp)) spNodes.Add(sp);
                        if (!spNodesF.ContainsKey(sp)) spNodesF.Add(sp, new List<string>());
                        spNodesF[sp].Add(node1);
                        // Dictionary.Add throws ArgumentException on a repeated leaf name;
                        // link.Add and distance.Add do the same for a child listed twice.
                        tags.Add(node1, sp);
                        paths.Add(node1, new List<string> { node2, node1 });
                    }
                    else
                    {
                        int tryit;
                        if (!int.TryParse(node1, out tryit))
                        {
                            Console.WriteLine("The gene name should consist of <species name>_<gene number>. (ex) Human_1 H.sapiens_1");
                            Environment.Exit(1);
                        }
                        //upper name may be like “1”
                    }
                    link.Add(node1, node2);
                    distance.Add(node1, bLen);
                }
                HashSet<string> startNodes = new HashSet<string>();
                foreach (KeyValuePair<string, List<string>> kv in paths)
                {
                    startNodes.Add(kv.Key);
                }
                //add node path
                string earliestNode = null;
                bool first = true;
                // Prepends ancestors until a node with no parent is reached, so Human_1 in the
                // example becomes [2, 1, Human_1]. earliestNode is the top reached from whichever
                // leaf the HashSet yields first; in one connected tree that is the root.
                foreach (string sn in startNodes)
                {
                    string rt = paths[sn][0];
                    while (link.ContainsKey(rt))
                    {
                        rt = link[rt];
                        paths[sn].Insert(0, rt);
                    }
                    if (first)
                    {
                        earliestNode = rt;
                        first = false;
                    }
                }
                int deepestLevel = 0;
                string MCA = null;
                bool paralogs_detection = false;
                // Each round looks one level deeper below the root. Leaves are grouped by their
                // ancestor at index deepestLevel of their path, and each group holds the species
                // under that ancestor. Leaves whose path is too short to reach that index are
                // pooled under "0". Ids from SimpleFormat start at 1, so "0" never clashes with a
                // real node.
                while (MCA == null && !paralogs_detection)
                {
                    Dictionary<string, HashSet<string>> nodes = new Dictionary<string, HashSet<string>>();
                    deepestLevel++;
                    foreach (string sn in startNodes)
                    {
                        if (paths[sn].Count > deepestLevel)
                        {
                            string nowAt = paths[sn][deepestLevel];
                            if (!nodes.ContainsKey(nowAt)) nodes.Add(nowAt, new HashSet<string>());
                            nodes[nowAt].Add(tags[sn]);
                        }
                        else
                        {
                            if (!nodes.ContainsKey("0")) nodes.Add("0", new HashSet<string>());
                            nodes["0"].Add(tags[sn]);
                        }
                    }
                    {
                        //find well clustered nodes with another clustered nodes
                        HashSet<string> wellClustered = new HashSet<string>();
                        // A group counts as well clustered when its species set equals the
                        // outgroup set exactly and no other group holds an outgroup species, or
                        // the same holds for the ingroup set spNodes. In the example with outgroup
                        // {Fish}, level 1 gives group "1" = {Human, Mouse}, which matches spNodes,
                        // and group "Fish_1" = {Fish}, which matches the outgroup; both qualify.
                        foreach (KeyValuePair<string, HashSet<string>> kv in nodes)
                        {
                            bool allLeft = true, allInner = true;
                            //all left species are in the kv
                            foreach (string sp in kv.Value)
                            {
                                if (!left.Contains(sp))
                                {
                                    allLeft = false;
                                    break;
                                }
                            }
                            if (allLeft)
                            {
                                foreach (string sp in left)
                                {
                                    if (!kv.Value.Contains(sp))
                                    {
                                        allLeft = false;
                                        break;
                                    }
                                }
                            }
                            //only left species are in the kv
                            if (allLeft)
                            {
                                foreach (KeyValuePair<string, HashSet<string>> kv2 in nodes)
                                {
                                    if (!kv.Key.Equals(kv2.Key))
                                    {
                                        foreach (string sp in left)
                                        {
                                            if (kv2.Value.Contains(sp))
                                            {
                                                allLeft = false;
                                                break;
                                            }
                                        }
                                        if (!allLeft) break;
                                    }
                                }
                            }
                            //all inner species
                            foreach (string sp in kv.Value)
                            {
                                if (!spNodes.Contains(sp))
                                {
                                    allInner = false;
                                    break;
                                }
                            }
                            if (allInner)
                            {
                                foreach (string sp in spNodes)
                                {
                                    if (!kv.Value.Contains(sp))
                                    {
                                        allInner = false;
                                        break;
                                    }
                                }
                            }
                            //only inner species
                            if (allInner)
                            {
                                foreach (KeyValuePair<string, HashSet<string>> kv2 in nodes)
                                {
                                    if (!kv.Key.Equals(kv2.Key))
                                    {
                                        foreach (string sp in spNodes)
                                        {
                                            if (kv2.Value.Contains(sp))
                                            {
                                                allInner = false;
                                                break;
                                            }
                                        }
                                        if (!allInner) break;
                                    }
                                }
                            }
                            if(allLeft | allInner) wellClustered.Add(kv.Key);
                        }
                        // MCA is the first well-clustered group other than "0" in HashSet order,
                        // so when two groups qualify either one may be chosen.
                        foreach (string nd in wellClustered)
                        {
                            if (!nd.Equals("0"))
                            {
                                MCA = nd; 
                                break;
                            }
                        }
                        // Once all leaves share one group, no split exists and the tree is flagged
                        // as paralogous. At the latest this happens when every path is used up and
                        // all leaves sit in "0", which also guarantees the loop ends.
                        if (nodes.Count == 1) paralogs_detection = true;

                    }
                }
                // MCA is found at index 1 or deeper of some path, so it has a parent. Rerooting
                // happens only when that parent, mcaUp, is not already the root; mcaUp then
                // becomes the new root.
                if (!paralogs_detection && link.ContainsKey(MCA))
                {
                    string mcaUp = link[MCA];
                    if (!mcaUp.Equals(earliestNode))
                    {
                        // wayToMCA lists mcaUp followed by its ancestors up to the old root.
                        List<string> wayToMCA = new List<string>();
                        string tmp = mcaUp;
                        wayToMCA.Add(tmp);
                        while (link.ContainsKey(tmp))
                        {
                            tmp = link[tmp];
                            wayToMCA.Add(tmp);
                        }
                        // Edges along the way are reversed from the old root downward, and each
                        // ancestor takes the old length of the edge it now points along. The
                        // top-down order matters because distance[upperNode] is read before that
                        // node's own entry is overwritten in the next step. Example: for the way
                        // [5, 8, 9], with 0.3 on the edge 5 to 8 and 0.7 on the edge 8 to 9, the
                        // result is 9→8 with 0.7, then 8→5 with 0.3.
                        for (int j = wayToMCA.Count - 1; 1 <= j; j--)
                        {
                            string lowerNode = wayToMCA[j];
                            string upperNode = wayToMCA[j - 1];
                            if (link.ContainsKey(lowerNode)) link[lowerNode] = upperNode; else link.Add(lowerNode, upperNode);
                            double lengthL = distance[upperNode];
                            if (distance.ContainsKey(lowerNode)) distance[lowerNode] = lengthL; else distance.Add(lowerNode, lengthL);
                        }
                        // Removing mcaUp's own edge leaves it without a parent, which makes it the
                        // new root.
                        link.Remove(mcaUp);
                        distance.Remove(mcaUp);
                        // Each path drops the old ancestors, then climbs link from its new first
                        // node to rebuild its prefix. Leaves under mcaUp stop at once, while other
                        // leaves climb through the reversed edges to mcaUp.
                        foreach (string nd in startNodes)
                        {
                            List<string> fromNode = paths[nd];
                            for (int j = 1; j < wayToMCA.Count; j++)
                            {
                                fromNode.Remove(wayToMCA[j]);
                            }
                            tmp = fromNode[0];
                            while (link.ContainsKey(tmp))
                            {
                                tmp = link[tmp];
                                fromNode.Insert(0, tmp);
                            }
                        }

                        // The old root may now have only one child; RemoveSingleNode merges such
                        // nodes into a single edge.
                        RemoveSingleNode(link, distance, paths);
                    }
                }
                //EXTRACT ONE TO ONE ORTHOLOGS
                if (!paralogs_detection)
                {
                    // The starting value of 2 forces a first pass. Each pass sets max_value to the
                    // largest gene count at its start, so the loop ends one pass after no species
                    // has more than one gene, or as soon as paralogs are flagged.
                    int max_value = 2;
                    while (1 < max_value && !paralogs_detection)
                    {
                        max_value = 0;
                        {
                            string closestNode = null;
                            double minViaDis = double.MaxValue;
                            foreach (KeyValuePair<string, List<string>> kv in spNodesF)
                            {
                                if (max_value < kv.Value.Count) max_value = kv.Value.Count;
                                if (1 < kv.Value.Count)
                                {
                                    foreach (string geneNode in kv.Value)
                                    {
                                        //calc the distance:
                                        double calc = 0;
                                        // The root, at path[0], has no distance entry and is
                                        // skipped. The species owning the gene with the smallest
                                        // root-to-leaf length among species with several genes is
                                        // chosen; the strict < keeps the earlier candidate on
                                        // ties.
                                        List<string> path = paths[geneNode];
                                        for (int j = 1; j < path.Count; j++)
                                        {
                                            calc += distance[path[j]];
                                        }
                                        if (calc < minViaDis)
                                        {
                                            minViaDis = calc;
                                            closestNode = kv.Key;
                                        }
                                    }
                                }
                            }
                            //new one to one orthologs
                            if (closestNode != null && 1 < spNodesF[closestNode].Count)
                            {
                                // newNode is the deepest node on the first gene's path that also
                                // lies on every other gene's path of this species: their most
                                // recent common ancestor.
                                string newNode = null;
                                //extract the cluster
                                List<string> cluster = spNodesF[closestNode];
                                List<string> path0 = paths[cluster[0]];
                                for (int i = path0.Count - 1; 0 <= i; i--)
                                {
                                    bool allContain = true;
                                    for (int j = 1; j < cluster.Count; j++)
                                    {
                                        if (!paths[cluster[j]].Contains(path0[i]))
                                        {
                                            allContain = false;
                                            break;
                                        }
                                    }
                                    if (allContain)
                                    {
                                        newNode = path0[i];
                                        break;
                                    }
                                }
                                // exclusive stays true only if no leaf of another species has
                                // newNode on its path.
                                bool exclusive = true;
                                foreach (KeyValuePair<string, List<string>> kv in paths)
                                {
                                    if (kv.Value.Contains(newNode) && !closestNode.Equals(tags[kv.Key]))
                                    {
                                        exclusive = false;
                                        break;
                                    }
                                }
                                if (exclusive)
                                {
                                    //the clustered nodes are present in the same clade
                                    //reduce to a one to one orthologs
                                    double minL = double.MaxValue;
                                    // When the clade is exclusive, the gene with the shortest root
                                    // distance is kept and hung directly below newNode. The other
                                    // genes are deleted along with the nodes between them and
                                    // newNode. Resetting cluster to one item also drops
                                    // spNodesF[closestNode] to a count of 1.
                                    string adoptNode = null;
                                    foreach (string n in cluster)
                                    {
                                        double calcL = 0;
                                        List<string> path = paths[n];
                                        for (int i = 1; i < path.Count; i++)
                                        {
                                            calcL += distance[path[i]];
                                        }
                                        if (calcL < minL)
                                        {
                                            minL = calcL;
                                            adoptNode = n;
                                        }
                                    }
                                    distance[adoptNode] = minL;
                                    link[adoptNode] = newNode;
                                    foreach (string n in cluster)
                                    {
                                        if (!adoptNode.Equals(n))
                                        {
                                            // Walks each dropped gene's path from the leaf upward,
                                            // deleting link and distance entries until newNode is
                                            // reached; newNode itself is kept.
                                            for (int i = paths[n].Count - 1; 0 <= i; i--)
                                            {
                                                string node = paths[n][i];
                                                if (node.Equals(newNode)) break;
                                                if (link.ContainsKey(node)) link.Remove(node);
                                                if (distance.ContainsKey(node)) distance.Remove(node);
                                            }
                                            paths.Remove(n);
                                        }
                                    }
                                    cluster.RemoveRange(0, cluster.Count);
                                    cluster.Add(adoptNode);
                                }
                                else
                                {
                                    //select the closest
                                    Dictionary<string, double> extractDistance = new Dictionary<string, double>();
                                    // When the clade is not exclusive, selected gathers the
                                    // children of newNode that contain a gene of this species.
                                    // extractDistance keeps, for each such child, the shortest
                                    // length from it down to one of those genes, including the
                                    // child's own edge. For example, the edge child→newNode of 0.2
                                    // plus gene→child of 0.1 gives 0.3.
                                    HashSet<string> selected = new HashSet<string>();
                                    //calc the distance up to the just upper of newNode
                                    foreach (KeyValuePair<string, string> kv in link)
                                    {
                                        // The link entries whose parent is newNode are exactly
                                        // newNode's children.
                                        if (kv.Value.Equals(newNode))
                                        {
                                            foreach (KeyValuePair<string, List<string>> kv2 in paths)
                                            {
                                                if (tags[kv2.Key].Equals(closestNode) && kv2.Value.Contains(kv.Key))
                                                {
                                                    selected.Add(kv.Key);
                                                    double tmpD = 0;
                                                    for (int i = kv2.Value.Count - 1; 1 <= i; i--)
                                                    {
                                                        string gN = kv2.Value[i];
                                                        tmpD += distance[gN];
                                                        if (gN.Equals(kv.Key))
                                                        {
                                                            if (!extractDistance.ContainsKey(kv.Key)) extractDistance.Add(kv.Key, double.MaxValue);
                                                            if (tmpD < extractDistance[kv.Key]) extractDistance[kv.Key] = tmpD; else break;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    bool throw_warning = false;
                                    string cautionSpecies = null;
                                    {
                                        //output warning for in/out group insertion
                                        foreach (string sl in selected)
                                        {
                                            // tags holds only leaves, so a selected child found in
                                            // it is a gene of this species hanging directly from
                                            // newNode.
                                            if (tags.ContainsKey(sl))
                                            {
                                                throw_warning = true;
                                                cautionSpecies = tags[sl];
                                                break;
                                            }
                                        }
                                        // Such a case flags paralogs unless closestNode is the
                                        // only outgroup species or the only ingroup species. The
                                        // break leaves the extraction while loop at once.
                                        if (throw_warning && !(left.Count == 1 && left.Contains(cautionSpecies)) && !(spNodes.Count == 1 && spNodes.Contains(cautionSpecies)))
                                        {
                                            //to detect invalid grouping outside the outgroup/inner species
                                            paralogs_detection = true;
                                            break;
                                        }
                                        string adopted = null;
                                        //select the closest extract
                                        if (throw_warning)
                                        {
                                            // If there is a paralogous relationship with respect to the left out-group or with respect to in-group species: 
                                            // we preferentially eliminate the left out-group and in-group species.
                                            double minDist = double.MaxValue;
                                            // When a gene hangs directly from newNode, the child
                                            // with the shortest total length down to a gene is
                                            // kept. Otherwise the child with the shortest edge to
                                            // newNode is kept.
                                            foreach (KeyValuePair<string, double> kv in extractDistance)
                                            {
                                                if (kv.Value < minDist)
                                                {
                                                    minDist = kv.Value;
                                                    adopted = kv.Key;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            double minDist = double.MaxValue;
                                            foreach (string sl in selected)
                                            {
                                                if (distance[sl] < minDist)
                                                {
                                                    minDist = distance[sl];
                                                    adopted = sl;
                                                }
                                            }
                                        }
                                        // Every other selected child is cut off. All leaves under
                                        // it, of any species, lose their path, their link and
                                        // distance entries up to and including that child, and
                                        // their place in spNodesF.
                                        selected.Remove(adopted);
                                        {
                                            foreach (string sl in selected)
                                            {
                                                HashSet<string> shearedNodes = new HashSet<string>();
                                                foreach (KeyValuePair<string, List<string>> kv in paths)
                                                {
                                                    if (kv.Value.Contains(sl))
                                                    {
                                                        shearedNodes.Add(kv.Key);
                                                    }
                                                }
                                                foreach (string sh in shearedNodes)
                                                {
                                                    List<string> trimmedPath = paths[sh];
                                                    for (int i = trimmedPath.Count - 1; 0 <= i; i--)
                                                    {
                                                        string node = trimmedPath[i];
                                                        if (link.ContainsKey(node)) link.Remove(node);
                                                        if (distance.ContainsKey(node)) distance.Remove(node);
                                                        if (node.Equals(sl)) break;
                                                    }
                                                    paths.Remove(sh);
                                                    string rem = tags[sh];
                                                    if (spNodesF.ContainsKey(rem) && spNodesF[rem].Contains(sh)) spNodesF[rem].Remove(sh);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Pruning can leave nodes with one child; these are merged before
                                // the next pass.
                                RemoveSingleNode(link, distance, paths);
                            }
                        }
                    }
                }
                // Survivors are the remaining keys of paths in dictionary order. For example, with
                // three species in total but two leaves left, lackofTaxon becomes true.
                orthologsFinal = null;
                if (!paralogs_detection)
                {
                    int count = 0;
                    orthologsFinal = new string[paths.Count];
                    foreach (KeyValuePair<string, List<string>> kv in paths)
                    {
                        orthologsFinal[count] = kv.Key;
                        count++;
                    }
                    if (orthologsFinal.Length < (left.Count + spNodes.Count)) lackofTaxon = true;
                }
                if (paralogs_detection) paralogsDetection = true;
            }
            /// <summary>
            /// Repeats until no parent has exactly one child. The child lists are rebuilt from link
            /// each time, and the first single-child node s found is removed by linking its child
            /// straight to s's parent with the two lengths added (0.2 + 0.5 gives 0.7). s is then
            /// dropped from every path. The scan restarts after each merge because the child lists
            /// are stale. Each single-child node found must have entries in link and distance,
            /// since both are read for it.
            /// </summary>
            private static void RemoveSingleNode(Dictionary<string, string> link, Dictionary<string, double> distance, Dictionary<string, List<string>> paths)
            {
                bool removed = true;
                while (removed)
                {
                    removed = false;
                    Dictionary<string, List<string>> atNode = new Dictionary<string, List<string>>();
                    HashSet<string> nodes = new HashSet<string>();
                    foreach (KeyValuePair<string, string> kv in link)
                    {

                        if (!atNode.ContainsKey(kv.Value))
                        {
                            List<string> sets = new List<string>();
                            sets.Add(kv.Key);
                            atNode.Add(kv.Value, sets);
                            nodes.Add(kv.Value);
                        }
                        else
                        {
                            atNode[kv.Value].Add(kv.Key);
                        }
                    }
                    foreach (string s in nodes)
                    {
                        if (atNode[s].Count == 1)
                        {
                            string next = atNode[s][0];
                            double increment = distance[s] + distance[next];
                            string up = link[s];
                            link.Remove(s);
                            link.Remove(next);
                            link.Add(next, up);
                            distance.Remove(s);
                            distance[next] = increment;
                            List<string> keys = new List<string>();
                            foreach (KeyValuePair<string, List<string>> kv in paths)
                            {
                                keys.Add(kv.Key);
                            }
                            foreach (string k in keys)
                            {
                                if (paths[k].Contains(s)) paths[k].Remove(s);
                            }
                            removed = true;
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// r_start finds the header line. r_node captures a numeric parent, a child token
            /// without spaces, and a length of digits, dots or minus signs. r_notLeaf marks names
            /// that begin with digits as internal nodes.
            /// </summary>
            static Regex r_start = new Regex(@"Between +And +Length", RegexOptions.Compiled);
            static Regex r_node = new Regex(@"([0-9]+) +([^ ]+) +([0-9.-]+)", RegexOptions.Compiled);
            static Regex r_notLeaf = new Regex(@"^[0-9]+", RegexOptions.Compiled);
            /// <summary>
            /// Holds the parent name and branch length of one child. Copy returns a separate
            /// instance with the same two values.
            /// </summary>
            class node
            {
                public string upperNodeName;
                public double length;
                public node(string upperNodeName, double length)
                {
                    this.upperNodeName = upperNodeName;
                    this.length = length;
                }
                public node Copy()
                {
                    return new node(upperNodeName, length);
                }
            }

            /// <summary>
            /// Reads the same table as ReadPhylipOutput into net, mapping each child to its parent
            /// and length. Leaves are grouped by species. For each species with more than one gene,
            /// it keeps only the gene with the shortest path to the genes' nearest common ancestor.
            /// It returns, in file order, each leaf that is its species' kept gene, and throws with
            /// the file path in the message when a species' genes share no ancestor.
            /// </summary>
            private static string[] _GetOneToOne(string outFile)
            {
                List<string> tags = new List<string>();
                List<string> labs = new List<string>();
                List<string> genes = new List<string>();
                Dictionary<string, node> net = new Dictionary<string, node>();
                Dictionary<string, List<string>> group = new Dictionary<string, List<string>>();

                using (IO.StreamReader sr = new IO.StreamReader(outFile))
                {
                    bool flag = false;
                    while (0 <= sr.Peek())
                    {
                        string line = sr.ReadLine();
                        if (!flag)
                        {
                            Match m = r_start.Match(line);
                            if (m.Success) flag = true;
                        }
                        else
                        {
                            //Main of the reading routine
                            Match m = r_node.Match(line);
                            if (m.Success)
                            {
                                string geneName = m.Groups[2].Value;
                                string upperName = m.Groups[1].Value;
                                double thisLength = double.Parse(m.Groups[3].Value);
                                net.Add(geneName, new node(upperName, thisLength));
                                // Names not starting with a digit are leaves; the species is the
                                // text before the last underscore.
                                if (!r_notLeaf.Match(geneName).Success)
                                {//leaf
                                    int last_ = geneName.LastIndexOf('_');
                                    string speciesName = geneName.Substring(0, last_);
                                    if (group.ContainsKey(speciesName)) group[speciesName].Add(geneName);
                                    else
                                    {
                                        List<string> tmp = new List<string>();
                                        tmp.Add(geneName);
                                        group.Add(speciesName, tmp);
                                    }
                                    tags.Add(speciesName);
                                    labs.Add(geneName);
                                }
                            }
                        }
                    }
                }

                //resolve ties
                foreach (KeyValuePair<string, List<string>> kv in group)
                {
                    if (kv.Value.Count > 1)
                    {
                        //find the latest node MCA be grouped
                        //and select the orthologs
                        List<string> gene = kv.Value;
                        List<node>[] lists = new List<node>[gene.Count];
                        HashSet<string>[] sets = new HashSet<string>[gene.Count];
                        // Each gene is walked up through net, storing a copy of every edge from
                        // the nearest upward and the set of all ancestor names.
                        for (int i = 0; i < gene.Count; i++)
                        {
                            List<node> list = new List<node>();
                            HashSet<string> set = new HashSet<string>();
                            string move = gene[i];
                            while (net.ContainsKey(move))
                            {
                                node mov = net[move];
                                list.Add(mov.Copy());
                                set.Add(mov.upperNodeName);
                                move = mov.upperNodeName;
                            }
                            lists[i] = list;
                            sets[i] = set;
                        }
                        string MCA = null;
                        // The first ancestor of gene[0], counting from the nearest, that is in
                        // every other gene's ancestor set becomes the MCA. Example: A_1 has edges
                        // →5 (0.2) and 5→7 (0.1), while A_2 has →7 (0.4). Node 5 is not an
                        // ancestor of A_2 and node 7 is, so the MCA is 7.
                        for (int i = 0; (MCA == null) && i < lists[0].Count; i++)
                        {
                            bool consists = true;
                            for (int j = 1; consists && j < gene.Count; j++)
                            {
                                if (!sets[j].Contains(lists[0][i].upperNodeName)) consists = false;
                            }
                            if (consists) MCA = lists[0][i].upperNodeName;
                        }
                        if (MCA != null)
                        {
                            double[] lengths = new double[gene.Count];
                            // The do-while adds an edge's length before testing whether its parent
                            // is the MCA, so the edge into the MCA is counted. In the example this
                            // gives 0.3 for A_1 and 0.4 for A_2, so A_1 is kept.
                            for (int m = 0; m < gene.Count; m++)
                            {
                                lengths[m] = 0;
                                int j = 0;
                                do
                                {
                                    lengths[m] += lists[m][j].length;
                                } while (!(lists[m][j++].upperNodeName.Equals(MCA)));
                            }
                            double minLength = lengths[0];
                            int minLengthIndex = 0;
                            // The strict < keeps the earliest gene on ties.
                            for (int i = 1; i < lengths.Length; i++)
                            {
                                if (lengths[i] < minLength)
                                {
                                    minLength = lengths[i];
                                    minLengthIndex = i;
                                }
                            }
                            string selectedGene = gene[minLengthIndex];
                            gene.Clear();
                            gene.Add(selectedGene);
                        }
                        else throw new Exception("MCA: " + outFile);
                    }
                }
                //one to one extraction
                bool[] mark = new bool[tags.Count];
                List<string> orthologs = new List<string>();
                // A species with one gene keeps it. For other species the group list now holds
                // only the chosen gene, so only that leaf is marked.
                for (int i = 0; i < tags.Count; i++)
                {
                    if (labs[i].Equals(group[tags[i]][0]))
                    {
                        mark[i] = true;
                    }
                    else
                    {
                        mark[i] = false;
                    }
                }
                for (int i = 0; i < mark.Length; i++)
                {
                    if (mark[i]) orthologs.Add(labs[i]);
                }

                return orthologs.ToArray();
            }
        }
    }
}
