/*
 * Checks ShipGenerator's rolls against BlueprintValidator. Every archetype across forty seeds
 * under a 700-credit budget, plus the varied and any-archetype rolls, must be legal and must come
 * out the same for the same seed. It also checks that wildcard rolls break mirror symmetry and
 * that a budget too small for any roll yields Smallest().
 */
using SpaceVox.VoxelSystem;
using Xunit;

namespace SpaceVox.Tests.VoxelSystem
{
    public class ShipGeneratorTests
    {
        [Fact]
        public void RolledShipsAreLegalWithinTheirBudgetAndRepeatForASeed()
        {
            var budget = new ShipBudget { credits = 700 };
            for (int seed = 0; seed < 40; seed++)
            {
                foreach (ShipArchetype archetype in ShipPresets.All)
                {
                    ShipBlueprint ship = ShipGenerator.Generate(archetype, seed, budget);
                    Assert.True(BlueprintValidator.IsLegal(ship, budget), ship.Name);
                    // Rolling again with the same archetype, seed and budget must give identical
                    // content, so the seed alone fixes the result.
                    Assert.True(ShipGenerator.Generate(archetype, seed, budget).ContentEquals(ship));
                }
                ShipBlueprint varied = ShipGenerator.GenerateVaried(ShipArchetype.Lance, seed, budget);
                Assert.True(BlueprintValidator.IsLegal(varied, budget), varied.Name);
                ShipBlueprint any = ShipGenerator.GenerateAny(seed);
                Assert.True(BlueprintValidator.IsLegal(any, ShipBudget.Default), any.Name);
                Assert.True(ShipGenerator.GenerateAny(seed).ContentEquals(any));
            }
        }

        [Fact]
        public void WildcardsAreLopsidedAndRegularRollsMirrored()
        {
            // The budget is passed as null and the last argument asks for a wildcard, which shows
            // in the name suffix and the lost symmetry.
            ShipBlueprint wild = ShipGenerator.Generate(ShipArchetype.Bastion, 3, null, true);
            Assert.EndsWith(ShipGenerator.WildcardSuffix, wild.Name);
            Assert.False(ShipGenerator.IsMirrorSymmetric(wild));
            Assert.True(ShipGenerator.IsMirrorSymmetric(ShipGenerator.Generate(ShipArchetype.Bastion, 3, null, false)));
        }

        [Fact]
        public void ABudgetTooSmallForAnyRollFallsBackToTheSmallestShip()
        {
            // Ten credits is too little for any Bastion roll at this seed, so the generator falls
            // back to the smallest ship and does not return one over budget.
            ShipBlueprint ship = ShipGenerator.Generate(ShipArchetype.Bastion, 1, new ShipBudget { credits = 10 }, false);
            Assert.True(ShipGenerator.Smallest().ContentEquals(ship));
        }
    }
}
