/*
 * Hands a unit a new job built from one of its workplace's jobs, with a work tile, a target doodad
 * or a tile list attached.
 */
using System.Collections.Generic;
# nullable enable

public class Request_NewJob : BaseUnitRequest
{
    byte jobIndex;
    Tile? workTile;
    Doodad? targetDoodad;
    List<Tile>? workTiles;

    public Request_NewJob(int executionTick, Unit u, byte jobIndex, Tile? workTile, Doodad? targetDoodad, List<Tile>? workTiles) : base(executionTick, u)
    {
        this.jobIndex = jobIndex;
        this.workTile = workTile;
        this.targetDoodad = targetDoodad;
        this.workTiles = workTiles;
    }

    protected override bool CanBeProcessed()
    {
        if(base.CanBeProcessed() == false)
        {
            return false;
        }

        else if(u.workplace != null)
        {
            // Needs a workplace, plus either a job whose IsInside is true or at least one target;
            // an empty workTiles list counts as no target.
            return u.workplace.jobs[jobIndex].IsInside()  || targetDoodad != null || workTile != null || (workTiles != null && workTiles.Count != 0);
        }

        return false;
    }

    protected override void Process()
    {
        if (u.TryGetComponent<Worker>(out var worker))
        {
            // A new Job built from the workplace entry carries this request's targets.
            Job job = new Job(u.workplace.jobs[jobIndex]);

            job.workTile = workTile;
            job.targetDoodad = targetDoodad;
            job.workTiles = workTiles;

            worker.RecieveJob(u, job);
        }
    }
}
