using UnityEngine;

public class TTFlipGraphicModule : PartModule
{


    //Detects stack orientation related to parent parts to determine if the part is on the right or left, and shows the matching meshes.
	MeshRenderer m;
	private bool leftrender = true;
	private bool rightrender = true;
	
	
	public System.Collections.Generic.List<Transform> leftrenders = new System.Collections.Generic.List<Transform>();
	public System.Collections.Generic.List<Transform> rightrenders = new System.Collections.Generic.List<Transform>();


	Part parentpart;
	Part parentpart2; // Searching stack for parent parts iteratively.
    Transform parentpartSPH;
    Transform parentpart2SPH;

	Vector3 parentposition;

    Part homepart;


	bool searchparentcomplete = false;
	short searchparentpartiterations = 0;

    public void OnEditorAttach()
    {
        sortdirection();
    }

    public override void OnStart(StartState state)
	{
        // Run the side check again whenever the part is attached in the editor, since its parent
        // changes then.
        part.OnEditorAttach = OnEditorAttach;

		// The lists are rebuilt from the model on every start, so entries never pile up across
		// starts.
		leftrenders.Clear ();
		rightrenders.Clear();
		
		foreach (MeshRenderer meshRenderer in this.transform.GetComponentsInChildren<MeshRenderer>())
		{
			// Only the renderer's direct parent name counts. Meshes nested deeper under left or
			// right are in neither list and keep their default visibility.
			if (meshRenderer.transform.parent.name == "left") 
			{
				leftrenders.Add (meshRenderer.transform);

			}
			if (meshRenderer.transform.parent.name == "right")
			{
				rightrenders.Add (meshRenderer.transform);			
				}
		}
        homepart = this.part;

        // A root part has no parent to walk, so its meshes keep their default visibility.
        if (this.part.parent != null)
        {
            if (state == StartState.Editor)
            {
                sortdirection();
            }
            else
            {
                sortdirection();
            }

        }
    }
    /// <summary>
    /// Call this only on a part that has a parent, as OnStart does.
    /// </summary>
    public void sortdirection()
    {
        // Walk up the parent chain, taking each ancestor's position in this part's space. The
        // first one more than 0.1 off along x decides the side: positive x shows the left meshes
        // and negative x the right. For example, x 0.5 gives left only, while x 0.05 keeps
        // climbing.
        parentpart = homepart;
        print("Starting render sort for : " + homepart.name);

        searchparentcomplete = false;
        searchparentpartiterations = 0;




        if (parentpart.parent == null) print("Part has no parents");

        print("Break");


        while (searchparentcomplete == false)
        {
            parentpart2 = parentpart;
            //This part as well as the part2 part is used to search through the part's parent tree, stopping when it hits a lateral part, or the very end.

            print("Break");
            parentpart = parentpart2.parent;
            print("Break");
            print("part = " + parentpart2.name);
            print("parentpart = " + parentpart.name);
            parentposition = (homepart.transform.InverseTransformPoint(parentpart.transform.position));
            print("Parent part : " + parentpart.name + " iteration : " + (searchparentpartiterations + 1));
            print("Parent part position " + parentposition);

            if (parentposition.x > 0.1) // First few layers of search can be non-lateral. Once we hit lateral, stop the search.
            {
                rightrender = false;
                leftrender = true;
                searchparentcomplete = true;
                print("Left rendering");
            }

            if (parentposition.x < -0.1)
            {
                leftrender = false;

                rightrender = true;
                searchparentcomplete = true;
                print("Right rendering");
            }

            // Reaching the root with every ancestor within 0.1 of the x axis shows both sides.
            if (parentposition.x <= 0.1 && parentposition.x >= -0.1)
            {
                //search for more parts backwards i stack
                if (parentpart.parent == null)
                {
                    searchparentcomplete = true;
                    rightrender = true;
                    leftrender = true;
                    print("Null parent");
                }
            }
            searchparentpartiterations++;
        }

        print("number of iterations " + searchparentpartiterations);



        print("Parentpart = " + parentpart.name + " at position " + parentposition);
        this.dorender();

    }
    public void sortdirectionSPH()
    {
        print("Starting render sort for : " + homepart.name);

        searchparentcomplete = false;
        searchparentpartiterations = 0;
        parentpartSPH = part.transform;

        if (parentpartSPH.parent == null) print("Part has no parents");


        while (searchparentcomplete == false)
        {
            parentpart2SPH = parentpartSPH;
            //This part as well as the part2 part is used to search through the part's parent tree, stopping when it hits a lateral part, or the very end.

            parentpartSPH = parentpart2SPH.parent;
            print("part = " + parentpart2SPH.name);
            print("parentpart = " + parentpartSPH.name);
            parentposition = (part.transform.InverseTransformPoint(parentpartSPH.transform.position));
            print("Parent part : " + parentpartSPH.name + " iteration : " + (searchparentpartiterations + 1));
            print("Parent part position " + parentposition);

            if (parentposition.x > 0.1) // First few layers of search can be non-lateral. Once we hit lateral, stop the search.
            {
                rightrender = false;
                leftrender = true;
                searchparentcomplete = true;
                print("Left rendering");
            }

            if (parentposition.x < -0.1)
            {
                leftrender = false;
                
                rightrender = true;
                searchparentcomplete = true;
                print("Right rendering");
            }

            if (parentposition.x <= 0.1 && parentposition.x >= -0.1)
            {
                //search for more parts backwards i stack
                if (parentpartSPH.parent == null)
                {
                    searchparentcomplete = true;
                    rightrender = true;
                    leftrender = true;
                    print("Null parent");
                }
            }
            searchparentpartiterations++;
        }

        print("number of iterations " + searchparentpartiterations);



        print("Parentpart = " + parentpartSPH.name + " at position " + parentposition);
        this.dorender();

    }
    /// <summary>
    /// Each listed transform must still carry a MeshRenderer. The two sides are set independently,
    /// so both can be shown at once.
    /// </summary>
    public void dorender()
    {
		
		foreach(Transform t in leftrenders)
		{
            m = t.GetComponent<MeshRenderer>();
            m.enabled = leftrender;
        }
		
		foreach(Transform t in rightrenders)
		{
			m = t.GetComponent<MeshRenderer> ();
			m.enabled = rightrender;
		}
	}

	public void FixedUpdate()
	{

            
	}
}
