// Each trade's works: unit and price per unit in Kč.
var PRICES = [
  { trade: "malir", name: "Malování stěn", unit: "m²", price: 45 },
  { trade: "malir", name: "Nátěr dveří", unit: "ks", price: 850 },
  { trade: "malir", name: "Penetrace podkladu", unit: "m²", price: 18 },
  { trade: "obkladac", name: "Obklad stěn", unit: "m²", price: 690 },
  { trade: "obkladac", name: "Pokládka dlažby", unit: "m²", price: 620 },
  { trade: "elektrikar", name: "Montáž zásuvky", unit: "ks", price: 350 },
  { trade: "elektrikar", name: "Tažení kabelu", unit: "m", price: 75 },
  { trade: "elektrikar", name: "Revize", unit: "h", price: 900 }
];
