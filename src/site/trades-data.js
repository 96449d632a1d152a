// The trades the estimate offers; price-data.js refers to them by id.
var TRADES = [
  { id: "malir", name: "Malíř a natěrač" },
  { id: "obkladac", name: "Obkladač" },
  { id: "elektrikar", name: "Elektrikář" }
];
