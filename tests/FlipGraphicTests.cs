/*
 * Checks which side's meshes TTFlipGraphicModule shows, given where a part sits relative to its
 * ancestors. Each case builds a part with all meshes hidden, then starts the module or asks it to
 * sort again, and reads back the left and right renderers.
 */
using UnityEngine;
using Xunit;

public class FlipGraphicTests
{
    MeshRenderer left, right, nested;

    // A part at (x, y, 0) with meshes under left and right, one more nested deeper under right, and
    // all hidden beforehand so that the sort's choice shows.
    TTFlipGraphicModule Build(Part parent, float x, float y)
    {
        var part = Craft.NewPart("part", parent, null, x, y, 0);
        left = Craft.Mesh(part.transform, "left");
        right = Craft.Mesh(part.transform, "right");
        nested = Craft.Mesh(right.transform, "right");
        left.enabled = right.enabled = nested.enabled = false;
        return Craft.AddModule<TTFlipGraphicModule>(part);
    }

    (bool, bool) Shown() => (left.enabled, right.enabled);

    [Fact]
    public void StartShowsTheSideOfTheFirstLateralAncestor()
    {
        var root = Craft.NewPart("root", null, null);
        Build(root, -1, 0).OnStart(StartState.Editor);
        Assert.Equal((true, false), Shown());
        // The extra mesh nested under the right one stays hidden even when the left side is
        // chosen.
        Assert.False(nested.enabled);

        Build(root, 1, 0).OnStart(StartState.Landed);
        Assert.Equal((false, true), Shown());

        var middle = Craft.NewPart("middle", root, null, -1, 1, 0);
        Build(middle, -1, 2).OnStart(StartState.Landed);
        Assert.Equal((true, false), Shown());

        // A middle part on the axis with the part only 0.05 to the side leads the module to show
        // both sides.
        Build(Craft.NewPart("middle", root, null, 0, 1, 0), 0.05f, 2).OnStart(StartState.Landed);
        Assert.Equal((true, true), Shown());

        // A part without any parent gets neither side.
        Build(null, 0, 0).OnStart(StartState.Landed);
        Assert.Equal((false, false), Shown());
    }

    [Fact]
    public void EditorAttachSortsAgain()
    {
        var root = Craft.NewPart("root", null, null);
        var flip = Build(root, 1, 0);
        flip.OnStart(StartState.Editor);
        flip.part.transform.position = new Vector3(-1, 0, 0);
        flip.part.OnEditorAttach();
        Assert.Equal((true, false), Shown());
    }

    [Fact]
    public void SortdirectionSPHWalksTheTransformParents()
    {
        var flip = Build(null, 0, -1);
        flip.OnStart(StartState.Editor);
        // The parents are plain transforms built with Craft.Child, not parts, so the choice at x =
        // -1 for the middle comes from walking transform parents.
        flip.part.transform.parent = Craft.Child(Craft.Child(null, "body", 1, 0, 0), "middle", -1, 1, 0);
        flip.sortdirectionSPH();
        Assert.Equal((true, false), Shown());
    }
}
