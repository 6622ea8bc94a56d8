/*
 * Holds a fixed table of given names, grouped under a string key for each kind of unit, with no
 * logic of its own. The keys are "Human", "Human-F" and "Ogre". Each key maps to a string array
 * that the static field initializer builds once, before the class is first used, so every caller
 * reads the same arrays. Some entries carry an epithet, such as "Mat the Wise", so a name may hold
 * spaces and non-ASCII letters.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Static, so the table exists once per application domain and is reached through the class name
/// without any instance.
/// </summary>
public static class Names {
    /// <summary>
    /// Keys use the default case-sensitive string comparer, so "human" finds nothing. Indexing with
    /// a missing key throws KeyNotFoundException, while TryGetValue returns false. The arrays
    /// repeat some names: Roran, Halbu, Martin and Michal in "Human", and Irina, Teresa, Teodora
    /// and Sabina in "Human-F". Array lengths therefore exceed the count of distinct names. The
    /// field is not readonly, so assigning a new dictionary replaces the table for every reader.
    /// </summary>
    public static Dictionary<string, string[]> Database = new Dictionary<string, string[]>() {
		{   "Human", new string[] {
            "Clovis", "Zacharia", "Zelig", "Dackwig", "Dagwig", "Zeliek", "Derry", "Derrick", "Devek", "Dedrick",
            "Dearg", "Eberhard", "Earnest", "Edlin", "Edward", "Eduard", "Edwin", "Eginhard", "Eginhardt", "Egon",
            "Mallory", "Mandel", "Madelhari", "Martel", "Markel", "Ellwood", "Miraak", "Alald", "Alan", "Ifus", 
            "Inifus", "Dekard", "Roran", "Brom", "Orin", "Ernon", "Roran", "Fredil", "Ikmund", "Lamarth",
            "Tulden", "Rolar", "Idrom", "Daluk", "Viarden", "Cirdan", "Kirken", "Eraklion", "Durak", "Warriv",
            "Geglash", "Kaelan", "Lysander", "Alkor", "Hratli", "Hadriel", "Halbu", "Nithalak", "Nihlathak", "Malah",
            "Larzuk", "Kehk", "Alaric", "Malachi", "Bron", "Rumford", "Kyr", "Nek", "Holus", "Marko",
            "Mark", "Aemon", "Verrall", "Aleran", "Caliem", "Kaylan", "Kyle", "Cyle", "Mehtan", "Aderan",
            "Alderan", "Adenah", "Adrian", "Lorath", "Halbu", "Drian", "Andreus", "Malus", "Lavail", "Marwyn",
            "Falric", "Martin", "Matthias", "Vidar", "Jarulf", "Thadar", "Tilnean", "Garell", "Orek", "Skular",
            "Torion", "Tirion", "Liam", "Markus", "Oridun", "Jafrost", "Jodis", "Thilyn", "Garad", "Loran", 
            "Rudgar", "Athanasi", "Berislau", "Blazh", "Bogdan", "Bogumil", "Bogumir", "Koraš", "Chestislak",
            "Šeštislau", "Borislau", "Koliskau", "Hortislar", "Alfréd", "Ambrož", "Arnošt", "Augir", "Bernard", "Bojnimin", "Blahoslau", "Boldan", "Bohumil", "Boris", "Bořivoj",
            "Branislar", "Břetislau", "Bronslag", "Čeněk", "Ctirad", "Ctibor", "Dalimil", "Dalibor", "Damián", "Daniy",
            "Dobromil", "Edvard", "Emil", "Františ", "Fropiš", "Faudanan", "Gusik", "Hanuš", "Herbert",
            "Hamiš", "Hurkyš", "Hynek", "Hubyk", "Hilveč", "Ignác", "Iglehič", "Ihar", "Ijan", "Islen",
            "Islevak", "Jakub", "Jákub", "Jáchym", "Jarek", "Jarmil", "Jeroným", "Jindřich", "Jindra",
            "Jiří", "Jonáš", "Josef", "Kažmír", "Kryštof", "Květislaj", "Kešel", "Klošak", "Kodlak",
            "Ladislaj", "Ludnaj", "Lukáš", "Lumíř", "Lužmiel", "Martin", "Matěj", "Matyáš",
            "Melděj", "Mořimil", "Mojslam", "Michal", "Mikula", "Michal", "Mirvold", "Mirbyn", "Milslak", "Mstislak",
            "Mojmír", "Mustislav", "Oldřich", "Ondřej", "Otokar", "Petr", "Přemysl", "Přemek", "Radek", "Radomír",
            "Radomil", "Radoš", "Richard", "Rilry", "Radovan", "Řehoř", "Rostislak", "Rudislat", "Svatopluk", "Štěpán", 
            "Šimon", "Šemík", "Tibor", "Teodor", "Tadeáš", "Váklam", "Vyšek", "Vladan", "Vlastimil", "Vítislak",
            "Vlimír", "Vratizlo", "Záviš", "Zbygněv", "Zdislak", "Zbyněk", "Pristavu", "Marian", "Sorinel", "Răducu",
            "Petrică", "Vasile", "Gicu", "Gigică", "David", "Costel", "Drăgulin", "Firicel", "Dragoș", "Traian",
            "Năstase", "Georgel", "Răzvan", "Daniel", "Cristian", "Andrei", "Stefan", "Ionel", "Dumitru",
            "Mihnea", "Bulă", "Relu", "Robert", "Toma", "Rob", "Bob", "Job", 
            "Timoren the Omnipresent", "Zzensan the Zealous", "Stipess the Weird", "Olorin the Brave", "Atsurka the Memorable", "Tuwnew the Everpresent", "Magnus the Magnificent", "Mat the Wise"
        }},
		{   "Human-F", new string[] {
            "Leah", "Liselotte", "Irina", "Marianne", "Emilee", "Gala", "Alyssandra", "Matilda", "Blenda", "Elvire",
            "Druilla", "Giuseppa", "Grit", "Elfrieda", "Jade", "Madisyn", "Keely", "Bella", "Abelia", "Herma",
            "Eloise", "Estelle", "Heide", "Barbora", "Serena", "Sylvia", "Teresa", "Klára", "Ludmila", "Kateřina",
            "Anna", "Dorota", "Bozhena", "Bogdana", "Cinila", "Darina", "Denisa", "Edita", "Elen", "Eliška",
            "Evelína", "Frinila", "Helena", "Hedvika", "Karolína", "Nikola", "Noemi", "Lucie", "Teresa", "Regina",
            "Vladira", "Sabina", "Zuzana", "Maria", "Cristina", "Mărioara", "Alina", "Floricica", "Dănuța", "Teodora",
            "Irina", "Vasilica", "Georgeta", "Elena", "Mălina", "Andreea", "Teodora", "Sabina", "Alexandra", "Ramona",
            "Ionela", "Adriana", "Tatiana"
        }},
		{   "Ogre", new string[] {
            "Ugug", "Ugluk", "Zurk", "Zok", "Bog", "Glok", "Gak", "Uk", "Ur", "Ar",
            "Blorg", "Blegh", "Blag", "Ko", "Ow", "Ou", "Oak", "Mo", "Mor", "Mok",
            "Mokk", "Vor", "Vol", "Mol"
        }}
	};
}
