/// <summary>
/// Gives a working unit an animal job at its workplace. If the chosen animal's value has reached
/// the grain requirement for the workplace's animal type, the animal is culled and a job is built
/// from jobs[1]. Otherwise it is grown and a job is built from jobs[0]. Units without a Worker
/// component, or whose workplace has no animal type, get nothing.
/// </summary>
public class Request_AnimalCare : BaseUnitRequest
{
    byte whichAnimal;
    public Request_AnimalCare(int executionTick, Unit u, byte whichAnimal) : base(executionTick, u)
    {
        this.whichAnimal = whichAnimal;
    }

    protected override bool CanBeProcessed()
    {
        return base.CanBeProcessed() && u.workplace != null;
    }

    protected override void Process()
    {
        Job? job = null;
        if (u.TryGetComponent<Worker>(out var worker) && u.workplace != null && u.workplace.TryGetAnimalType(out var type))
        {
            if (u.workplace.GetAnimalVal(whichAnimal) >= Constants.animalGrainRequirements[type])
            {
                u.workplace.CullAnimal(whichAnimal);
                job = new Job(u.workplace.jobs[1]);
            }

            else
            {
                u.workplace.GrowAnimal(whichAnimal);
                job = new Job(u.workplace.jobs[0]);
            }

            job.Initiliaze(u.workplace);
            worker.RecieveJob(u, job);
        }
    }
}
