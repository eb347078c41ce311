/*
 * Parameterless per-scene event that EventSystemForConsole publishes on each timer tick it runs.
 */
using PrideRen.EventModelUtils;

public class MainUpdate : OneSceneOnlyEvent<MainUpdate> {}
