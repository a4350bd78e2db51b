// The library's files use the types of these folders without a using of their own.
global using BRINOTRO.LocMind.Hardware;
global using BRINOTRO.LocMind.Models;
global using BRINOTRO.LocMind.Persona;
global using BRINOTRO.LocMind.Recommend;
global using BRINOTRO.LocMind.Security;
